// Stands in for the third-party TD.SandBar toolbar library (not served by any package registry):
// the toolbar, its item lists and click event, built on WinForms' ToolStrip.
using System;
using System.Collections.ObjectModel;
using System.Windows.Forms;

namespace TD.SandBar
{
  public class ToolBar : ToolStrip
  {
    public delegate void ButtonClickEventHandler(object sender, ToolBarItemEventArgs e);
    public event ButtonClickEventHandler ButtonClick;

    public ToolBar()
    {
      Buttons = new ItemList<ToolbarItemBase>(Items);
    }

    public ItemList<ToolbarItemBase> Buttons { get; private set; }
    public Guid Guid { get; set; }

    public void SetActiveRenderer(ToolStripRenderer renderer)
    {
      Renderer = renderer;
    }

    // Mono's ToolStrip loses a hosted box that was laid out of sight before the bar got its width;
    // a box shown on the bar is put back into it.
    protected override void OnLayout(LayoutEventArgs e)
    {
      base.OnLayout(e);
      foreach (ToolStripItem item in Items)
      {
        ToolStripControlHost host = item as ToolStripControlHost;
        if (host != null && host.Placement == ToolStripItemPlacement.Main && host.Control.Parent != this)
        {
          Controls.Add(host.Control);
        }
      }
    }

    internal void OnButtonClick(ToolbarItemBase item)
    {
      if (ButtonClick != null)
      {
        ButtonClick(this, new ToolBarItemEventArgs(item));
      }
    }
  }

  public class ToolBarItemEventArgs : EventArgs
  {
    public ToolBarItemEventArgs(ToolbarItemBase item)
    {
      Item = item;
    }

    public ToolbarItemBase Item { get; private set; }
  }

  public class Office2002Renderer : ToolStripProfessionalRenderer
  {
  }

  /// <summary>Items of a toolbar or menu, kept in step with the live ToolStrip items: each item
  /// follows a separator when it begins a group.</summary>
  public class ItemList<T> : Collection<T> where T : ToolbarItemBase
  {
    readonly ToolStripItemCollection _target;

    internal ItemList(ToolStripItemCollection target)
    {
      _target = target;
    }

    public void AddRange(T[] items)
    {
      foreach (T item in items)
      {
        Items.Add(item);
        item.Resync = Sync;
      }
      Sync();
    }

    protected override void InsertItem(int index, T item)
    {
      base.InsertItem(index, item);
      item.Resync = Sync;
      Sync();
    }

    protected override void SetItem(int index, T item)
    {
      base.SetItem(index, item);
      item.Resync = Sync;
      Sync();
    }

    protected override void RemoveItem(int index)
    {
      base.RemoveItem(index);
      Sync();
    }

    protected override void ClearItems()
    {
      base.ClearItems();
      Sync();
    }

    void Sync()
    {
      _target.Clear();
      foreach (T item in this)
      {
        if (item.BeginGroup && _target.Count > 0)
        {
          _target.Add(new ToolStripSeparator());
        }
        _target.Add(item.Item);
      }
    }
  }
}
