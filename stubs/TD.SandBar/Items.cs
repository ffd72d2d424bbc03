// Stands in for the third-party TD.SandBar toolbar library (not served by any package registry):
// its toolbar and menu items, each a wrapper round the live ToolStrip item it shows as.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TD.SandBar
{
  public abstract class ToolbarItemBase
  {
    internal readonly ToolStripItem Item;
    internal Action Resync;
    bool _beginGroup;

    protected ToolbarItemBase(ToolStripItem item)
    {
      Item = item;
      item.Click += delegate
      {
        ToolBar bar = Item.Owner as ToolBar;
        if (bar != null)
        {
          bar.OnButtonClick(this);
        }
      };
    }

    public string Text { get { return Item.Text; } set { Item.Text = value; } }
    public string ToolTipText { get { return Item.ToolTipText; } set { Item.ToolTipText = value; } }
    public int ImageIndex { get { return Item.ImageIndex; } set { Item.ImageIndex = value; } }
    public bool Enabled { get { return Item.Enabled; } set { Item.Enabled = value; } }
    public bool Visible
    {
      get { return Item.Available; }
      set
      {
        Item.Available = value;
        // Mono leaves a hidden item's hosted box on show.
        ToolStripControlHost host = Item as ToolStripControlHost;
        if (host != null)
        {
          host.Control.Visible = value;
        }
      }
    }

    public bool BeginGroup
    {
      get { return _beginGroup; }
      set
      {
        _beginGroup = value;
        if (Resync != null)
        {
          Resync();
        }
      }
    }
  }

  public class ButtonItem : ToolbarItemBase
  {
    public ButtonItem() : base(new ToolStripButton())
    {
    }

    public bool Checked { get { return ((ToolStripButton)Item).Checked; } set { ((ToolStripButton)Item).Checked = value; } }
  }

  public class LabelItem : ToolbarItemBase
  {
    public LabelItem() : base(new ToolStripLabel())
    {
    }
  }

  /// <summary>A button whose menu opens when Show() is called (the click handler does so).</summary>
  public class DropDownMenuItem : ToolbarItemBase
  {
    readonly ContextMenuStrip _menu = new ContextMenuStrip();

    public DropDownMenuItem() : base(new ToolStripButton())
    {
      MenuItems = new ItemList<MenuButtonItem>(_menu.Items);
    }

    public ItemList<MenuButtonItem> MenuItems { get; private set; }
    public ImageList MenuImageList { get { return _menu.ImageList; } set { _menu.ImageList = value; } }

    public void Show()
    {
      _menu.Show(Item.Owner, new Point(Item.Bounds.Left, Item.Bounds.Bottom));
    }
  }

  public class MenuButtonItem : ToolbarItemBase
  {
    public delegate void ActivateEventHandler(object sender, EventArgs e);
    public event ActivateEventHandler Activate;

    public MenuButtonItem() : base(new ToolStripMenuItem())
    {
      MenuItems = new ItemList<MenuButtonItem>(((ToolStripMenuItem)Item).DropDownItems);
      Item.Click += delegate
      {
        if (Activate != null)
        {
          Activate(this, EventArgs.Empty);
        }
      };
    }

    public MenuButtonItem(string text) : this()
    {
      Text = text;
    }

    public ItemList<MenuButtonItem> MenuItems { get; private set; }
    public object Tag { get; set; }
    public bool Checked { get { return ((ToolStripMenuItem)Item).Checked; } set { ((ToolStripMenuItem)Item).Checked = value; } }
  }

  public class ComboBoxItem : ToolbarItemBase
  {
    public readonly Margins Padding;

    public ComboBoxItem() : base(new ToolStripComboBox())
    {
      Padding = new Margins(Item);
    }

    public ComboBox ComboBox { get { return ((ToolStripComboBox)Item).ComboBox; } }
    public int ControlWidth { get { return ComboBox.Width; } set { ComboBox.Width = value; } }
    public ComboBoxStyle DropDownStyle { get { return ComboBox.DropDownStyle; } set { ComboBox.DropDownStyle = value; } }

    /// <summary>The space left and right of the box.</summary>
    public class Margins
    {
      readonly ToolStripItem _item;

      internal Margins(ToolStripItem item)
      {
        _item = item;
      }

      public int Left { get { return _item.Margin.Left; } set { _item.Margin = new Padding(value, _item.Margin.Top, Right, _item.Margin.Bottom); } }
      public int Right { get { return _item.Margin.Right; } set { _item.Margin = new Padding(Left, _item.Margin.Top, value, _item.Margin.Bottom); } }
    }
  }
}
