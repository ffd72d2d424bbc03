/*
 * Three small dialogs on DialogForm: a login check against the stored users, an editor for one
 * block of text, and a column chooser for the item list. Each keeps its result in its properties
 * or in the objects it was given, and only once Save accepts.
 */
using System;
using System.Linq;
using System.Resources;
using System.Windows.Forms;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;

namespace Telrino.OnTimeWinControls
{
  /// <summary>Logs in an active user by login id and password.</summary>
  public class LoginForm : DialogForm
  {
    internal TextBox _login, _password;

    public AppSettings Settings { get; set; }
    public string SettingsPath { get; set; }
    public string WindowTitle { get { return Text; } set { Text = value; } }
    public User CurrentUser { get; set; }

    public LoginForm() : base("Log in", 320)
    {
      _login = Row("Login id", new TextBox());
      _password = Row("Password", new TextBox { PasswordChar = '*' });
      Buttons("OK", "Cancel", DialogResult.Cancel);
    }

    internal override bool Save()
    {
      User user = new Users().GetByLoginId(_login.Text);
      // A blank password is compared with an empty stored value; any other entry is hashed first.
      // An unknown login, an inactive user and a wrong password all get the same message.
      if (user == null || !user.IsActive || user.Password != (_password.Text == "" ? "" : Users.HashPassword(_password.Text)))
      {
        return Refuse("The login id or password is wrong, or the user is not active.");
      }
      // Set only on success, so after Cancel it keeps whatever the caller put there.
      CurrentUser = user;
      return true;
    }
  }

  /// <summary>Edits one text field; ReturnValue is the plain text.</summary>
  public class SingleInputRTFForm : DialogForm
  {
    internal Label _header;
    internal RichTextBox _box;

    public User CurrentUser { get; set; }
    public string Title { get { return Text; } set { Text = value; } }
    /// <summary>
    /// The label is made in the constructor, so this can be set before the dialog is shown.
    /// </summary>
    public string HeaderLabel { get { return _header.Text; } set { _header.Text = value; } }
    public string DefaultRtf { get; set; }
    public string ReturnValue { get; set; }

    public SingleInputRTFForm() : base("", 520)
    {
      _header = Row(null, new Label());
      _box = Row(null, new RichTextBox(), 260);
      Buttons("OK", "Cancel", DialogResult.Cancel);
    }

    internal override void Fill()
    {
      // Text that starts as RTF keeps its formatting; anything else is shown as plain text.
      if (DefaultRtf != null && DefaultRtf.StartsWith(@"{\rtf"))
      {
        _box.Rtf = DefaultRtf;
      }
      else
      {
        _box.Text = DefaultRtf;
      }
    }

    internal override bool Save()
    {
      // Only the plain text is returned; formatting is dropped.
      ReturnValue = _box.Text;
      return true;
    }
  }

  /// <summary>Shows, hides and reorders the item list's columns; only OK writes them back.</summary>
  public class EditGridSettingsForm : DialogForm
  {
    internal CheckedListBox _columns;

    public AddInItemGridSettings Settings { get; set; }

    public EditGridSettingsForm() : base("Columns", 300)
    {
      _columns = Row(null, new CheckedListBox { CheckOnClick = true }, 320);
      AddButton("Up", 12, (s, e) => MoveColumn(-1));
      AddButton("Down", 100, (s, e) => MoveColumn(1));
      // Makes room for the Up and Down buttons before OK and Cancel are placed under them.
      _y += 32;
      Buttons("OK", "Cancel", DialogResult.Cancel);
    }

    internal override void Fill()
    {
      ResourceManager rm = DataTools.GetResourceManager();
      // Each entry holds the caller's own ColumnSetting, not a copy, so Save edits
      // Settings.ColumnSettings directly, and Cancel leaves them alone because nothing changes
      // before Save.
      foreach (ColumnSetting column in Settings.ColumnSettings.Cast<ColumnSetting>().OrderBy(c => c.Order))
      {
        // HeaderNameIsResource picks between a resource lookup, e.g. "colStatus", and the header
        // text as given.
        _columns.Items.Add(new Choice(column, column.HeaderNameIsResource ? rm.GetString(column.HeaderName) : column.HeaderName), column.IsVisible);
      }
    }

    /// <summary>Moves the selected column step places up (negative) or down.</summary>
    internal void MoveColumn(int step)
    {
      int from = _columns.SelectedIndex, to = from + step;
      // With nothing selected, or a move past either end (e.g. the first row with step -1 gives to
      // = -1), nothing happens.
      if (from < 0 || to < 0 || to >= _columns.Items.Count)
      {
        return;
      }
      object item = _columns.Items[from];
      // The check mark is read before the removal and put back after the insert, so a column keeps
      // its visibility when moved.
      bool visible = _columns.GetItemChecked(from);
      _columns.Items.RemoveAt(from);
      _columns.Items.Insert(to, item);
      _columns.SetItemChecked(to, visible);
      _columns.SelectedIndex = to;
    }

    internal override bool Save()
    {
      for (int i = 0; i < _columns.Items.Count; i++)
      {
        ColumnSetting column = (ColumnSetting)((Choice)_columns.Items[i]).Value;
        column.IsVisible = _columns.GetItemChecked(i);
        // Orders are renumbered 0, 1, 2… by list position; the sequence of Settings.ColumnSettings
        // stays as it was.
        column.Order = i;
      }
      return true;
    }
  }
}
