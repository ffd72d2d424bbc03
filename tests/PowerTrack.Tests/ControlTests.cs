/*
 * End-to-end tests of PowerTrackControl against a test database. Each test resets the database,
 * writes fresh settings without a licence key and hosts the control in a ControlHarness, whose
 * Answer callback closes every modal dialog the control opens and whose Seen list records their
 * titles. Tests drive the control by clicking toolbar and menu items, setting combo boxes or
 * calling private methods by reflection. Every such step ends in Settle, so the worker threads
 * finish before the listed names or the database rows read back through Defects and Projects are
 * compared.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using TD.SandBar;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;
using Telrino.OnTimeConfiguration;
using Telrino.OnTimeWinControls;
using Telrino.WinControls;
using Xunit;

namespace PowerTrack.Tests
{
  public class ControlTests
  {
    /// <summary>Resets the test database, writes new settings and loads the control; a message box is answered No.</summary>
    private static ControlHarness Start(Action<Form> answer = null)
    {
      TestDb.Reset();
      ControlHarness.WriteSettings(TestDb.ConString);
      // The harness constructor shows the control and settles, so the returned harness has already
      // run the start checks and filled the list.
      return new ControlHarness(answer ?? (f => f.DialogResult = DialogResult.No));
    }

    private static MenuButtonItem MenuItem(ItemList<MenuButtonItem> items, string text)
    {
      // Single throws when no entry or more than one has the text, so a missing or doubled menu
      // entry fails the test here.
      return items.Single(i => i.Text == text);
    }

    [Fact]
    public void FirstLoadLogsTheAdministratorInAndListsDefectsAndFeatures()
    {
      using (ControlHarness h = Start())
      {
        // A first load opens exactly one dialog, and its title or message contains "expires".
        Assert.Contains("expires", h.Seen.Single());
        Assert.True(h.User.UseWindowsAuth);
        Assert.Equal("Crash,Slow,Export", h.Names());
        Assert.Equal("", h.List.Items[1].SubItems[16].Text);
      }
    }

    [Fact]
    public void ProjectComboAndTreeNarrowTheListToAProjectAndItsChildren()
    {
      using (ControlHarness h = Start())
      {
        ComboBox projects = h.Get<ComboBoxItem>("projectsComboBoxItem").ComboBox;
        // Entries are indented two spaces per tree level after "All Projects", so index 2 is "
        // Parent", which keeps Crash and Export.
        Assert.Equal("All Projects,  Other,  Parent,    Child", string.Join(",", projects.Items.Cast<object>()));
        projects.SelectedIndex = 2;
        h.Settle();
        Assert.Equal("Crash,Export", h.Names());
        DataTreeView tree = h.Get<DataTreeView>("projectsTreeView");
        // Selecting Other's node in the tree also moves the combo to Other, so the two selectors
        // stay in step.
        tree.SelectNodeByTag((int)new Projects().GetVisibleProjects(null).Tables[0].Select("Name = 'Other'")[0]["ProjectId"]);
        h.Settle();
        Assert.Equal("Slow", h.Names());
        Assert.Equal("  Other", projects.Text);
      }
    }

    [Fact]
    public void SavedFiltersAndNoItemsNarrowTheList()
    {
      using (ControlHarness h = Start())
      {
        // The filter is written straight to the database; the refresh click reloads the filter
        // menus so MenuItem can find "Half done".
        TestDb.Sql("INSERT INTO \"Filters\" (\"UserId\", \"Name\", \"FilterType\", \"Private\", \"FilterString\") VALUES (" + h.User.UserId + ", 'Half done', 0, 1, '[PercentComplete] >= 50')");
        h.Click("refreshButtonItem");
        h.Click(MenuItem(h.Get<MenuButtonItem>("defectsFiltersMenuButtonItem").MenuItems, "Half done"));
        Assert.Equal("Slow,Export", h.Names());
        // The defect filter stays in force while the feature menu's "No Features" is added: Export
        // drops out, so Export is a feature and Slow a defect at 50 percent or more.
        h.Click(MenuItem(h.Get<MenuButtonItem>("featuresFiltersMenuButtonItem").MenuItems, "No Features"));
        Assert.Equal("Slow", h.Names());
      }
    }

    [Fact]
    public void SearchLooksInAllFieldsOrOneAndIgnoresANonNumberId()
    {
      using (ControlHarness h = Start())
      {
        ComboBox text = h.Get<ComboBoxItem>("searchComboBoxItem").ComboBox, field = h.Get<ComboBoxItem>("searchFieldComboBoxItem").ComboBox;
        // Picks a field by index, types the text and clicks search.
        Action<int, string> search = (index, value) => { field.SelectedIndex = index; text.Text = value; h.Click("searchButtonItem"); };
        // Index 0 searches all fields; the text holds a single quote, the string delimiter of
        // DataTable filter expressions, and %, a LIKE wildcard, yet it still finds only Crash.
        search(0, "'s 50%");
        Assert.Equal("Crash", h.Names());
        search(2, "'s 50%");
        Assert.Equal("", h.Names());
        // An item thread builds its filter while the fill thread is refilling the field combo.
        field.Items.Clear();
        // With the field combo empty, as it is mid-refill, BuildDefectsFilterString must still
        // give an expression that DataTable.Select accepts.
        string filter = (string)typeof(Telrino.PowerTrack.PowerTrackControl).GetMethod("BuildDefectsFilterString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.Control, null);
        Assert.Empty(h.Get<System.Data.DataSet>("_defects").Tables[0].Select(filter));
        // The refresh refills the field combo that was just cleared.
        h.Click("refreshButtonItem");
        search(1, "1");
        Assert.Equal("Crash,Export", h.Names());
        // A non-number in the id field filters nothing, so all three items come back.
        search(1, "x");
        Assert.Equal("Crash,Slow,Export", h.Names());
      }
    }

    [Fact]
    public void AColumnClickSortsAndASecondReverses()
    {
      using (ControlHarness h = Start())
      {
        // OnColumnClick raises ColumnClick as a header click would; column 1 holds the names that
        // Names reads.
        MethodInfo click = typeof(ListView).GetMethod("OnColumnClick", BindingFlags.NonPublic | BindingFlags.Instance);
        click.Invoke(h.List, new object[] { new ColumnClickEventArgs(1) });
        h.Settle();
        Assert.Equal("Crash,Export,Slow", h.Names());
        click.Invoke(h.List, new object[] { new ColumnClickEventArgs(1) });
        h.Settle();
        Assert.Equal("Slow,Export,Crash", h.Names());
      }
    }

    [Fact]
    public void ItemsAreAddedEditedAndDeleted()
    {
      using (ControlHarness h = Start())
      {
        // An item form with an empty name is a new defect and gets "Leak", a defect with a name is
        // being edited and gets "Leak 2", a feature gets "Import"; any other dialog, such as the
        // delete confirmation, is answered Yes.
        h.Answer = f =>
        {
          ItemForm item = f as ItemForm;
          if (item != null)
          {
            item._fields["Name"].Text = item is AddEditDefectForm ? (item._fields["Name"].Text == "" ? "Leak" : "Leak 2") : "Import";
            item.Ok();
          }
          else
          {
            f.DialogResult = DialogResult.Yes;
          }
        };
        h.Click("addDefectButtonItem");
        h.Click("addFeatureButtonItem");
        // The new defect is listed after the existing defects and the new feature last.
        Assert.Equal("Crash,Slow,Leak,Export,Import", h.Names());
        h.Select("Leak");
        h.Click("editButtonItem");
        Assert.Equal("Crash,Slow,Leak 2,Export,Import", h.Names());
        h.Select("Import");
        h.Click("deleteButtonItem");
        Assert.Equal("Crash,Slow,Leak 2,Export", h.Names());
        Assert.Contains(h.Seen, s => s.Contains("Delete item"));
      }
    }

    [Fact]
    public void WorkflowStepsApplyTheirChangesAndACancelledEditSavesNothing()
    {
      // The resolution box is cancelled and every other dialog answered No.
      using (ControlHarness h = Start(f => f.DialogResult = f is SingleInputRTFForm && f.Text.Contains("Resolution") ? DialogResult.Cancel : DialogResult.No))
      {
        ItemList<MenuButtonItem> steps = h.Get<DropDownMenuItem>("workflowDropDownMenuItem").MenuItems;
        h.Select("Crash");
        // Cancelling the resolution box leaves defect 1, Crash, on workflow step 1, so none of the
        // step's changes are saved.
        h.Click(MenuItem(steps, "Fixed"));
        Assert.Equal(1, new Defects().GetByDefectId(1).WorkflowStepId);

        // This time the box is filled and confirmed, so the step's changes to step, status,
        // percentage, resolution and DateFixed are saved together.
        h.Answer = f => { SingleInputRTFForm edit = f as SingleInputRTFForm; edit._box.Text = "done"; edit.Ok(); };
        h.Click(MenuItem(steps, "Fixed"));
        Defect defect = new Defects().GetByDefectId(1);
        Assert.Equal("4 3 100 done", defect.WorkflowStepId + " " + defect.StatusTypeId + " " + defect.PercentComplete + " " + defect.Resolution);
        Assert.Equal(DateTime.Today, defect.DateFixed.Date);

        h.Select("Crash");
        h.Click(MenuItem(steps, "Reopened"));
        h.Select("Crash");
        h.Click(MenuItem(steps, "Start Work"));
        defect = new Defects().GetByDefectId(1);
        // Reopening and starting work clear DateFixed back to MinValidDate and assign the defect
        // to the current user.
        Assert.Equal(OnTimeConstants.MinValidDate, defect.DateFixed);
        Assert.Equal("2 2 10 " + h.User.UserId, defect.WorkflowStepId + " " + defect.StatusTypeId + " " + defect.PercentComplete + " " + defect.AssignedToId);
      }
    }

    [Fact]
    public void ProjectsAreAddedRenamedAndDeletedButNotWithChildren()
    {
      // Every dialog, including each delete confirmation, is answered Yes.
      using (ControlHarness h = Start(f => f.DialogResult = DialogResult.Yes))
      {
        h.Click("manageProjectsButtonItem");
        Assert.True(h.Get<GroupBox>("projectsGroupBox").Visible);
        Assert.False(h.Get<ComboBoxItem>("projectsComboBoxItem").Visible);
        DataTreeView tree = h.Get<DataTreeView>("projectsTreeView");
        // Project 1 has a child project, so deleting it is refused with a message about
        // subprojects.
        tree.SelectNodeByTag(1);
        h.Click("deleteProjectButtonItem");
        Assert.Contains("subprojects", h.Seen.Last());

        h.Click("addProjectButtonItem");
        // The handler is called as the tree's label edit would call it; the new project is saved
        // under the selected project 1.
        h.Call("projectsTreeView_AfterLabelEdit", tree, new NodeLabelEditEventArgs(tree.SelectedNode, "Docs"));
        Project docs = new Projects().GetByProjectId((int)tree.SelectedNode.Tag);
        Assert.Equal("Docs 1", docs.Name + " " + docs.ParentId);
        // A second edit of the same node renames the saved project instead of adding another,
        // keeping its ProjectId.
        h.Call("projectsTreeView_AfterLabelEdit", tree, new NodeLabelEditEventArgs(tree.SelectedNode, "Manual"));
        Assert.Equal("Manual", new Projects().GetByProjectId(docs.ProjectId).Name);
        // Docs has no children, so this delete goes through.
        h.Click("deleteProjectButtonItem");
        Assert.Null(new Projects().GetByProjectId(docs.ProjectId));

        h.Click("manageProjectsButtonItem");
        Assert.False(h.Get<GroupBox>("projectsGroupBox").Visible);

        // The fill thread shows the panel through the UI thread.
        h.User.Settings.AddInSettings.ShowManageProjects = true;
        Exception error = null;
        System.Threading.Thread fill = new System.Threading.Thread(() =>
        {
          try { typeof(Telrino.PowerTrack.PowerTrackControl).GetMethod("RefreshControlsThreaded", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.Control, null); }
          catch (Exception e) { error = e.InnerException; }
        });
        // With the check on, any control touched directly from the fill thread throws; reflection
        // wraps that, hence InnerException is kept. The loop pumps messages so the UI thread can
        // run the thread's Invoke calls, and finally turns the check back off for the tests that
        // follow.
        Control.CheckForIllegalCrossThreadCalls = true;
        try
        {
          fill.Start();
          while (fill.IsAlive) { Application.DoEvents(); }
        }
        finally { Control.CheckForIllegalCrossThreadCalls = false; }
        h.Settle();
        Assert.Null(error);
        Assert.True(h.Get<GroupBox>("projectsGroupBox").Visible);
      }
    }

    [Fact]
    public void EditedColumnsAndOtherSettingsAreSavedOnCloseAndReadBack()
    {
      // The columns dialog unchecks the first column and confirms; other dialogs get No.
      using (ControlHarness h = Start(f =>
      {
        EditGridSettingsForm columns = f as EditGridSettingsForm;
        if (columns != null)
        {
          columns._columns.SetItemChecked(0, false);
          columns.Ok();
        }
        else
        {
          f.DialogResult = DialogResult.No;
        }
      }))
      {
        h.Click("columnsButtonItem");
        // An unchecked column keeps its place with width 0.
        Assert.Equal(0, h.List.Columns[0].Width);
        h.Get<ComboBoxItem>("projectsComboBoxItem").ComboBox.SelectedIndex = 1;
        h.Settle();
      }
      // No reset and no new settings: disposing the first harness saved the settings, and this one
      // reads back the chosen project (Other, listing Slow) and the hidden column.
      using (ControlHarness h = new ControlHarness(f => f.DialogResult = DialogResult.No))
      {
        Assert.Equal("Slow", h.Names());
        Assert.Equal(0, h.List.Columns[0].Width);
        // A saved project that no longer exists lists nothing.
        TestDb.Sql("DELETE FROM \"Projects\" WHERE \"Name\" = 'Other'");
        h.Click("refreshButtonItem");
        // The saved project is gone, and the filter built for it must match no defect.
        string filter = (string)typeof(Telrino.PowerTrack.PowerTrackControl).GetMethod("BuildDefectsFilterString", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(h.Control, null);
        Assert.Empty(h.Get<System.Data.DataSet>("_defects").Tables[0].Select(filter));
      }
    }

    [Fact]
    public void DatabaseUsersAndAboutButtonsOpenTheirDialogs()
    {
      // The database dialog is confirmed as it is, Users and About are closed with OK, and every
      // other dialog gets No.
      using (ControlHarness h = Start(f =>
      {
        DatabaseConnectionForm connection = f as DatabaseConnectionForm;
        if (connection != null)
        {
          connection.Ok();
        }
        else
        {
          f.DialogResult = f is ManageUsersForm || f is Telrino.PowerTrack.About ? DialogResult.OK : DialogResult.No;
        }
      }))
      {
        h.Click("manageDbButtonItem");
        // Seen[0] is the first load's "expires" dialog; confirming the database setup reloads,
        // which shows it again and refills the list.
        Assert.Equal("PowerTrack Database Setup", h.Seen[1]);
        Assert.Contains("expires", h.Seen[2]);
        Assert.Equal("Crash,Slow,Export", h.Names());
        h.Click("usersButtonItem");
        h.Click("aboutButtonItem");
        // Only these two dialogs follow.
        Assert.Equal(new[] { "Users", "About PowerTrack" }, h.Seen.Skip(3));
      }
    }

    [Theory]
    [InlineData("expired", "Product activation")]
    [InlineData("unreachable", "PowerTrack Database Setup")]
    [InlineData("newer", "Upgrade PowerTrack")]
    [InlineData("users", "Users")]
    public void AStartCheckThatFailsLeavesTheUserLoggedOut(string failure, string dialog)
    {
      TestDb.Reset();
      // The unreachable case points at port 1 on this machine with a short timeout, so the
      // connection fails quickly.
      AppSettings settings = ControlHarness.WriteSettings(failure == "unreachable" ? "Host=localhost;Port=1;Database=none;Username=none;Timeout=2" : TestDb.ConString);
      if (failure == "expired")
      {
        // The demo has already run once and expired yesterday.
        settings.DemoFirstRun = false;
        settings.DemoExpireDate = DateTime.Today.AddDays(-1);
        settings.Serialize();
      }
      if (failure == "newer")
      {
        // Rewrites the database's version row; the start check is then expected to open the
        // upgrade dialog.
        TestDb.Sql("UPDATE \"DbVersion\" SET \"Version\" = 1002, \"MinPowerTrackVersion\" = 101");
      }
      for (int i = 0; failure == "users" && i < 5; i++)
      {
        new Users().AddUser(new User { LoginId = "extra" + i });
      }
      // The failing check's dialog is cancelled, so no user is logged in and the list stays empty.
      using (ControlHarness h = new ControlHarness(f => f.DialogResult = DialogResult.Cancel))
      {
        Assert.Contains(h.Seen, s => s.StartsWith(dialog));
        Assert.Null(h.User);
        Assert.Equal("", h.Names());
      }
    }
  }
}
