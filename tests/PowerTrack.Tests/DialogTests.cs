/*
 * Drives the desktop dialogs for login, database connection, schema upgrade, product activation,
 * user editing, defects, features, grid columns and RTF input against the shared test database.
 * Each test gets a new instance: the constructor prepares the schema and replaces the static
 * DialogForm.Ask prompt, and Dispose deletes the rows the test made. Refused checks that Save
 * fails and that the captured message holds the expected text. Sql runs statements with positional
 * parameters; the connection test relies on it to move this Windows account's user aside, and
 * Dispose moves it back.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;
using Npgsql;
using Telrino.Common.Utilities;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;
using Telrino.OnTimeConfiguration;
using Telrino.OnTimeWinControls;
using Xunit;

namespace PowerTrack.Tests
{
  // The dialogs are driven through their controls, Fill and Save without being shown; what they
  // would tell the user goes to _said, and every question is answered Yes. Rows made here are
  // named "dlg..." and removed after each test.
  public class DialogTests : IDisposable
  {
    /// <summary>
    /// Lower-cased so that it compares equal to the stored WindowsId values written and restored
    /// here.
    /// </summary>
    private readonly string _me = WindowsIdentity.GetCurrent().Name.ToLower();
    private string _said;

    public DialogTests()
    {
      TestDb.Prepare();
      // Ask is static, so the replacement stays in force for every dialog built later in the
      // process.
      DialogForm.Ask = (text, caption, buttons) => { _said = text; return DialogResult.Yes; };
    }

    public void Dispose()
    {
      // The last statement gives back the Windows id of any user the connection test moved aside.
      Sql("DELETE FROM \"Defects\" WHERE \"Name\" LIKE 'dlg%'; DELETE FROM \"Features\" WHERE \"Name\" LIKE 'dlg%'; "
        + "DELETE FROM \"Projects\" WHERE \"Name\" = 'dlg'; DELETE FROM \"Users\" WHERE \"LoginId\" LIKE 'dlg%'; "
        + "UPDATE \"Users\" SET \"WindowsId\" = @p0 WHERE \"WindowsId\" = 'dlg-away'", _me);
    }

    private static void Sql(string sql, params object[] args)
    {
      using (NpgsqlConnection connection = new NpgsqlConnection(TestDb.ConString))
      {
        connection.Open();
        NpgsqlCommand command = new NpgsqlCommand(sql, connection);
        for (int i = 0; i < args.Length; i++)
        {
          // The parameters are named p0, p1 and so on in argument order, so the SQL refers to them
          // as @p0, @p1.
          command.Parameters.AddWithValue("p" + i, args[i]);
        }
        command.ExecuteNonQuery();
      }
    }

    private void Refused(DialogForm form, string message)
    {
      // Cleared first, so a message left by an earlier dialog cannot satisfy the check.
      _said = "";
      Assert.False(form.Save());
      Assert.Contains(message, _said);
    }

    private static User AddUser(string loginId, bool active)
    {
      // The stored password is the hash, and the user gets every permission.
      User user = new User { LoginId = loginId, Password = Users.HashPassword("secret"), IsActive = active, Permissions = Permissions.All() };
      new Users().AddUser(user);
      return user;
    }

    [Fact]
    public void LoginRefusesAnInactiveUserAndAWrongPassword()
    {
      User user = AddUser("dlg-login", false);
      LoginForm login = new LoginForm();
      login._login.Text = "dlg-login";
      login._password.Text = "secret";
      // The inactive account is refused even though its password is right.
      Refused(login, "not active");
      user.IsActive = true;
      // Activation is written to the database before the next attempt, because the form reads the
      // user from there.
      new Users().UpdateUser(user);
      login._password.Text = "wrong";
      Refused(login, "password is wrong");
      login._password.Text = "secret";
      login.Ok();
      Assert.Equal(DialogResult.OK, login.DialogResult);
      Assert.Equal(user.UserId, login.CurrentUser.UserId);
    }

    [Fact]
    public void DatabaseConnectionRefusesWhatCannotConnectThenSavesAndAddsAWindowsUser()
    {
      string path = Path.GetTempFileName();
      AppSettings settings = new AppSettings { ConString = TestDb.ConString };
      DatabaseConnectionForm form = new DatabaseConnectionForm { Settings = settings, SettingsPath = path, AskToCreateUser = true };
      form.Fill();
      form._password.Text = "wrong";
      // Save tries the connection first, so a wrong password in the connection string is refused
      // before anything is written.
      Refused(form, "Cannot connect");
      // With no user left on this Windows account, Save finds none and offers to add one; the
      // stubbed prompt answers Yes.
      Sql("UPDATE \"Users\" SET \"WindowsId\" = 'dlg-away' WHERE \"WindowsId\" = @p0", _me);
      // Refilling from Settings replaces the wrong password typed earlier.
      form.Fill();
      Assert.True(form.Save());
      // EquivalentTo compares the settings key by key, so a saved string whose keys differ only in
      // order still passes.
      Assert.True(new NpgsqlConnectionStringBuilder(TestDb.ConString).EquivalentTo(new NpgsqlConnectionStringBuilder(AppSettings.Deserialize(path).ConString)));
      Assert.Contains("Windows account", _said);
      Assert.True(new Users().GetByWindowsId(_me).IsActive);
      // Deletes the user the dialog just added; Dispose then gives the moved-aside user back its
      // Windows id.
      Sql("DELETE FROM \"Users\" WHERE \"WindowsId\" = @p0", _me);
    }

    [Fact]
    public void UpgradeWizardTellsTheVersionAndUpgrades()
    {
      UpgradeDbWizard wizard = new UpgradeDbWizard { Database = TestDb.Prepare() };
      // The older version is written after Prepare, so the wizard sees a schema that needs
      // upgrading.
      Sql("UPDATE \"DbVersion\" SET \"Version\" = 1000");
      wizard.Fill();
      Assert.Contains("found: 1000", wizard._info.Text);
      wizard.Ok();
      Assert.Equal(DialogResult.Yes, wizard.DialogResult);
      Assert.Equal(OnTimeConstants.CurrentPowerTrackDBVersion, wizard.Database.GetDatabaseVersion());
    }

    [Fact]
    public void ActivationRefusesAKeyThatDoesNotCheckOut()
    {
      AppSettings settings = new AppSettings();
      ProductActivationForm form = new ProductActivationForm { Settings = settings, ProductToActivate = ValidProducts.PowerTrack };
      form._company.Text = "Acme";
      form._key.Text = "not a key";
      Refused(form, "not valid");
      // A refused key is never written into the settings.
      Assert.Equal("", settings.RegistrationInfo.ProductKey);
    }

    [Fact]
    public void UserEditorAddsAndDeactivatesKeepingABlankPassword()
    {
      // A null user opens the form for adding.
      UserForm add = new UserForm(null);
      add._loginId.Text = "dlg-user";
      add._password.Text = "secret";
      // The first right in the list is checked; the assertion below shows that this grants
      // ManageUsers.
      add._rights.SetItemChecked(0, true);
      Assert.True(add.Save());
      UserForm edit = new UserForm(new Users().GetByLoginId("dlg-user"));
      // The password box is left blank, and the stored hash must survive the edit.
      edit._isActive.Checked = false;
      Assert.True(edit.Save());
      User user = new Users().GetByLoginId("dlg-user");
      Assert.True(!user.IsActive && user.Password == Users.HashPassword("secret") && user.Permissions.HasFeatureAccess(SecuredFeatures.ManageUsers));
      ManageUsersForm manage = new ManageUsersForm();
      manage.Fill();
      // Sub-item 1 holds the login id and sub-item 3 the active flag, shown as "No".
      Assert.Contains(manage._users.Items.Cast<ListViewItem>(), i => i.SubItems[1].Text == "dlg-user" && i.SubItems[3].Text == "No");
    }

    [Fact]
    public void DefectFormRefusesAnEmptyNameAndARecordChangedSinceItWasOpened()
    {
      User me = AddUser("dlg-me", true);
      AddEditDefectForm add = new AddEditDefectForm { CurrentUser = me };
      add.Fill();
      Refused(add, "name");
      add._fields["Name"].Text = "dlg defect";
      Assert.True(add.Save());
      Defect defect = (Defect)add._item;
      // Takes the second step of step type 0; opening the form with a step id preselects that
      // step.
      int step = (int)new WorkflowSteps().GetAllDataSet().Tables[0].Select("WorkflowStepType = 0")[1]["WorkflowStepId"];
      AddEditDefectForm edit = new AddEditDefectForm(defect.DefectId, step) { CurrentUser = me };
      edit.Fill();
      Assert.Equal(step, ((Choice)((ComboBox)edit._fields["WorkflowStepId"]).SelectedItem).Value);
      // Saving the copy the add form stored moves the record past the version the edit form
      // loaded, so the edit form's Save is refused.
      new Defects().UpdateDefect(defect, AuditSources.AddIn, false);
      Refused(edit, "changed");
    }

    [Fact]
    public void FeatureFormAddsWithTheDefaultsAndEdits()
    {
      User me = AddUser("dlg-me", true);
      Project project = new Project { Name = "dlg" };
      new Projects().AddProject(project);
      // The default project and the current user become the feature's project and requester.
      AddEditFeatureForm add = new AddEditFeatureForm { CurrentUser = me, DefaultProjectId = project.ProjectId };
      add.Fill();
      add._fields["Name"].Text = "dlg feature";
      DateTimePicker due = (DateTimePicker)add._fields["DueDate"];
      due.Value = new DateTime(2030, 5, 1);
      // The due date is only saved while the picker is checked; the unset start date is stored as
      // MinValidDate.
      due.Checked = true;
      Assert.True(add.Save());
      AddEditFeatureForm edit = new AddEditFeatureForm(((Feature)add._item).FeatureId) { CurrentUser = me };
      edit.Fill();
      edit._fields["PlannedBuildNumber"].Text = "2.0";
      Assert.True(edit.Save());
      Feature f = new Features().GetByFeatureId(((Feature)add._item).FeatureId);
      Assert.Equal(new object[] { project.ProjectId, me.UserId, "2.0", new DateTime(2030, 5, 1), OnTimeConstants.MinValidDate },
        new object[] { f.ProjectId, f.RequestedById, f.PlannedBuildNumber, f.DueDate, f.StartDate });
    }

    [Fact]
    public void GridSettingsReorderAndHideOnlyOnOk()
    {
      AddInItemGridSettings settings = new AddInItemGridSettings();
      // A null argument gives the default columns, with the id at index 0 and Name at index 1.
      settings.SetSettings(null);
      ColumnSetting id = (ColumnSetting)settings.ColumnSettings[0], name = (ColumnSetting)settings.ColumnSettings[1];
      EditGridSettingsForm form = new EditGridSettingsForm { Settings = settings };
      form.Fill();
      Assert.Equal("Name", form._columns.Items[1].ToString());
      form._columns.SelectedIndex = 1;
      // Moving Name up puts the id column at index 1, so the next line hides the id column.
      form.MoveColumn(-1);
      form._columns.SetItemChecked(1, false);
      // Until Save, the column settings themselves are unchanged.
      Assert.True(id.Order == 0 && id.IsVisible);
      Assert.True(form.Save());
      Assert.Equal(new object[] { 1, false, 0, true }, new object[] { id.Order, id.IsVisible, name.Order, name.IsVisible });
    }

    [Fact]
    public void RtfFormReturnsThePlainText()
    {
      SingleInputRTFForm form = new SingleInputRTFForm { DefaultRtf = @"{\rtf1\ansi Steps \b one\b0}" };
      form.Fill();
      Assert.True(form.Save());
      // Formatting codes are dropped, leaving only the text: "Steps one".
      Assert.Equal("Steps one", form.ReturnValue);
    }
  }
}
