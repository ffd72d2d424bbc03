/*
 * A list of users and an editor for one user. ManageUsersForm lists every user from the data layer
 * and opens UserForm for Add or Edit, then reloads the list when it closes with OK. UserForm
 * copies a user into its controls when built and writes them back in Save, rebuilding the rights
 * from the checked names and then adding or updating the user.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;

namespace Telrino.OnTimeWinControls
{
  /// <summary>Lists the users; Add and Edit open the user editor.</summary>
  public class ManageUsersForm : DialogForm
  {
    internal ListView _users;

    public User CurrentUser { get; set; }
    public AppSettings Settings { get; set; }
    public string SettingsPath { get; set; }
    /// <summary>
    /// Forwards to the list view, so it can be set before the dialog is shown.
    /// </summary>
    public bool AllowGrouping { get { return _users.ShowGroups; } set { _users.ShowGroups = value; } }

    public ManageUsersForm() : base("Users", 560)
    {
      _users = Row(null, new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false }, 300);
      foreach (string column in new string[] { "Name", "Login id", "Windows account", "Active" })
      {
        _users.Columns.Add(column, column == "Active" ? 60 : 150);
      }
      AddButton("Add", 12, (s, e) => Edit(null));
      // With nothing selected Edit gets null, which opens the dialog as Add; the Tag holds the
      // UserId set in Fill.
      AddButton("Edit", 104, (s, e) => Edit(_users.SelectedItems.Count == 0 ? null : new Users().GetByUserId((int)_users.SelectedItems[0].Tag)));
      // The okText of null gives no OK button, so Close ends the dialog with Cancel.
      Buttons(null, "Close", DialogResult.Cancel);
    }

    internal override void Fill()
    {
      // Clearing first keeps a reload after an edit from adding the rows a second time.
      _users.Items.Clear();
      foreach (DataRow row in new Users().GetAllDataSet().Tables[0].Rows)
      {
        ListViewItem item = new ListViewItem(new string[] { row["Name"].ToString(), row["LoginId"].ToString(), row["WindowsId"].ToString(), (bool)row["IsActive"] ? "Yes" : "No" });
        item.Tag = row["UserId"];
        _users.Items.Add(item);
      }
    }

    // A null user is a new one.
    private void Edit(User user)
    {
      // The list is reloaded only when the editor closes with OK, i.e. after a write.
      if (new UserForm(user).ShowDialog(this) == DialogResult.OK)
      {
        Fill();
      }
    }
  }

  /// <summary>Adds or edits one user; a blank password keeps the one the user has.</summary>
  internal class UserForm : DialogForm
  {
    internal TextBox _firstName, _lastName, _loginId, _password, _windowsId;
    internal CheckBox _useWindowsAuth, _isActive;
    internal CheckedListBox _rights;
    private readonly User _user;
    private readonly bool _isNew;

    internal UserForm(User user) : base(user == null ? "Add user" : "Edit user", 380)
    {
      _isNew = user == null;
      // A new user starts from a fresh User object; the form edits the given one directly.
      _user = user ?? new User();
      _firstName = Row("First name", new TextBox { Text = _user.FirstName });
      _lastName = Row("Last name", new TextBox { Text = _user.LastName });
      _loginId = Row("Login id", new TextBox { Text = _user.LoginId });
      // The password box starts empty; the stored hash is never shown.
      _password = Row("Password", new TextBox { PasswordChar = '*' });
      _windowsId = Row("Windows account", new TextBox { Text = _user.WindowsId });
      _useWindowsAuth = Row(null, new CheckBox { Text = "Use Windows authentication", Checked = _user.UseWindowsAuth });
      _isActive = Row(null, new CheckBox { Text = "Active", Checked = _user.IsActive });
      _rights = Row("Rights", new CheckedListBox { CheckOnClick = true }, 200);
      // Names of the rights the user holds, from both the general and the project lists.
      string[] held = _user.Permissions.Features.Select(f => f.ToString()).Concat(_user.Permissions.ProjectFeatures.Select(f => f.ToString())).ToArray();
      // Every name of both enums is listed, checked when the user holds it.
      foreach (string right in Enum.GetNames(typeof(SecuredFeatures)).Concat(Enum.GetNames(typeof(SecuredProjectFeatures))))
      {
        _rights.Items.Add(right, held.Contains(right));
      }
      Buttons("OK", "Cancel", DialogResult.Cancel);
    }

    internal override bool Save()
    {
      _user.FirstName = _firstName.Text;
      _user.LastName = _lastName.Text;
      _user.LoginId = _loginId.Text;
      // A blank box keeps the stored password; any text is stored hashed.
      if (_password.Text != "")
      {
        _user.Password = Users.HashPassword(_password.Text);
      }
      _user.WindowsId = _windowsId.Text;
      _user.UseWindowsAuth = _useWindowsAuth.Checked;
      _user.IsActive = _isActive.Checked;
      // Rights are rebuilt from the checks alone, so unchecking a right removes it.
      _user.Permissions = new Permissions();
      foreach (string right in _rights.CheckedItems)
      {
        SecuredFeatures feature;
        // A name is tried as a general right first and only otherwise as a project right, so a
        // name in both enums counts as general.
        if (Enum.TryParse(right, out feature))
        {
          _user.Permissions.Features.Add(feature);
        }
        else
        {
          _user.Permissions.ProjectFeatures.Add((SecuredProjectFeatures)Enum.Parse(typeof(SecuredProjectFeatures), right));
        }
      }
      // New users are added and existing ones updated; the form then closes with OK.
      if (_isNew)
      {
        new Users().AddUser(_user);
      }
      else
      {
        new Users().UpdateUser(_user);
      }
      return true;
    }
  }
}
