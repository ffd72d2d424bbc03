/*
 * Exercises the data layer against PostgreSQL: schema upgrades on a new database, project paths
 * and cascading deletes, joined item lists, refused stale updates, filter visibility and validity,
 * user settings, and escaping of search text. Each test except the last calls TestDb.Prepare
 * first, so the shared data layer points at the common test database with the current schema.
 */
using System;
using System.Data;
using System.Linq;
using Npgsql;
using Telrino.OnTime.DataLayer;
using Xunit;

namespace PowerTrack.Tests
{
  public class DataLayerTests
  {
    [Fact]
    public void EmptyDatabaseIsUpgradedOnceWithOneAdministrator()
    {
      // The 32 hex digits of the "N" format keep the name a valid unquoted identifier, so it can
      // go straight into CREATE DATABASE.
      string name = "powertrack_empty_" + Guid.NewGuid().ToString("N");
      TestDb.Sql("CREATE DATABASE " + name);
      try
      {
        // With pooling off, closed connections are not held open, so the DROP DATABASE in the
        // finally block is not blocked by this test's own sessions.
        OnTimeDatabase database = new OnTimeDatabase(new NpgsqlConnectionStringBuilder(TestDb.ConString) { Database = name, Pooling = false }.ToString());
        // A database without the schema has no version to read and no minimum product versions.
        Assert.Throws<UnknownDBVersionException>(() => database.GetDatabaseVersion());
        Assert.Null(database.GetMinProductVersions());
        database.UpgradeDatabase();
        // A second upgrade must change nothing; in particular it must not add a second
        // administrator.
        database.UpgradeDatabase();
        Assert.Equal(OnTimeConstants.CurrentPowerTrackDBVersion, database.GetDatabaseVersion());
        // Users is built with no database argument, so it reads through the connection the data
        // layer was last pointed at.
        DataTable users = new Users().GetAllDataSet().Tables[0];
        Assert.Single(users.Rows);
        User admin = new Users().GetByUserId((int)users.Rows[0]["UserId"]);
        Assert.True(admin.IsActive && admin.UseWindowsAuth && admin.Permissions.HasFeatureAccess(SecuredFeatures.ManageUsers));
      }
      finally
      {
        // The drop comes before Prepare, and Prepare points the data layer back at the shared test
        // database for the tests that follow.
        TestDb.Sql("DROP DATABASE " + name);
        TestDb.Prepare();
      }
    }

    [Fact]
    public void ChildPathHoldsAncestorsAndDeleteTakesTheItems()
    {
      TestDb.Prepare();
      Projects projects = new Projects();
      Project parent = new Project { Name = "Parent" };
      projects.AddProject(parent);
      Project child = new Project { Name = "Child", ParentId = parent.ProjectId };
      projects.AddProject(child);
      // Path lists every ancestor id, then the project's own id, each between bars; a parent with
      // id 5 and a child with id 6 give "|5|6|".
      DataRow row = projects.GetVisibleProjects(null).Tables[0].Select("ProjectId = " + child.ProjectId)[0];
      Assert.Equal("|" + parent.ProjectId + "|" + child.ProjectId + "|", row["Path"]);

      Defect defect = new Defect { Name = "In child", ProjectId = child.ProjectId };
      new Defects().AddDefect(defect);
      // Deleting a project also removes its defects, so both lookups below must return null.
      projects.Delete(child.ProjectId);
      Assert.Null(projects.GetByProjectId(child.ProjectId));
      Assert.Null(new Defects().GetByDefectId(defect.DefectId));
    }

    [Fact]
    public void ItemsAreListedWithNamesAndStaleUpdatesAreRefused()
    {
      TestDb.Prepare();
      Project project = new Project { Name = "Items" };
      new Projects().AddProject(project);
      // Takes the first user's id, which relies on the upgrade having created the administrator.
      int userId = (int)new Users().GetAllDataSet().Tables[0].Rows[0]["UserId"];
      Defect defect = new Defect { Name = "Crash", ProjectId = project.ProjectId, AssignedToId = userId, StatusTypeId = 1, DurationMinutes = 90 };
      Defects defects = new Defects();
      defects.AddDefect(defect);
      DataRow row = defects.GetAllDefectsWithNames().Tables[0].Select("DefectId = " + defect.DefectId)[0];
      Assert.Equal("Items", row["ProjectName"]);
      Assert.Equal("Open", row["Status"]);
      // Minutes are shown as hours and minutes: 90 becomes "1:30".
      Assert.Equal("1:30", row["EstimatedDuration"]);
      Assert.Equal(new Users().GetByUserId(userId).FirstName + " ", row["AssignedToName"]);

      Feature feature = new Feature { Name = "Export", ProjectId = project.ProjectId };
      new Features().AddFeature(feature);
      // Two copies loaded at the same version stand in for two users editing one feature.
      Feature first = new Features().GetByFeatureId(feature.FeatureId);
      Feature second = new Features().GetByFeatureId(feature.FeatureId);
      first.Notes = "first";
      new Features().UpdateFeature(first, AuditSources.AddIn, false);
      second.Notes = "second";
      // The first update changed the stored record, so an update from the older copy is refused
      // while the last argument is false; passing true writes it anyway, and the last writer wins.
      Assert.Throws<RecordNotUpdatedException>(() => new Features().UpdateFeature(second, AuditSources.AddIn, false));
      new Features().UpdateFeature(second, AuditSources.AddIn, true);
      Assert.Equal("second", new Features().GetByFeatureId(feature.FeatureId).Notes);
    }

    [Fact]
    public void UsersSeeTheirPrivateFiltersAndPublicOnes()
    {
      TestDb.Prepare();
      // User 9001 owns one private filter; user 9002 owns one private filter and one public filter
      // whose text cannot be parsed.
      TestDb.Sql("DELETE FROM \"Filters\"; INSERT INTO \"Filters\" (\"UserId\", \"Name\", \"FilterType\", \"Private\", \"FilterString\") VALUES "
        + "(9001, 'mine', 0, 1, '[PercentComplete] < 50'), (9002, 'theirs', 0, 1, '[Name] LIKE ''a%'''), (9002, 'shared', 1, 0, 'broken ((')");
      // A user's list holds their own filters plus every public one, but not other users' private
      // filters.
      DataTable filters = new Filters().GetByUserId(9001).Tables[0];
      Assert.Single(filters.Select("Name = 'mine' AND Private = 1"));
      Assert.Empty(filters.Select("Name = 'theirs'"));
      Filter shared = new Filters().GetByFilterId((int)filters.Select("Name = 'shared'")[0]["FilterId"]);
      Filter mine = new Filters().GetByFilterId((int)filters.Select("Name = 'mine'")[0]["FilterId"]);
      Assert.True(mine.IsFilterValid());
      Assert.False(shared.IsFilterValid());
      mine.FilterString = " ";
      // A filter string of only whitespace counts as invalid.
      Assert.False(mine.IsFilterValid());
    }

    [Fact]
    public void SettingsRoundTripAndInactiveUsersAreNotCounted()
    {
      TestDb.Prepare();
      Users users = new Users();
      int active = users.GetActiveUserCount();
      // The GUID keeps the login id unique across runs against the same database.
      User user = new User { FirstName = "Old", LoginId = "old" + Guid.NewGuid().ToString("N"), IsActive = false };
      users.AddUser(user);
      // Adding an inactive user leaves the active count unchanged.
      Assert.Equal(active, users.GetActiveUserCount());
      user.Settings.AddInSettings.SearchString = "crash";
      users.UpdateUserSettings(user);
      Assert.Equal("crash", users.GetByLoginId(user.LoginId).Settings.AddInSettings.SearchString);
    }

    [Fact]
    public void PreparedSearchTextMatchesItselfLiterally()
    {
      DataTable table = new DataTable();
      table.Columns.Add("Name");
      table.Rows.Add("it's 100% [done]*");
      table.Rows.Add("its 1000 done");
      // The quote, percent sign, brackets and asterisk must all be escaped so that
      // DataTable.Select reads them literally; only the first row then matches.
      string pattern = DataTools.PrepareSqlString("'s 100% [done]*");
      Assert.Single(table.Select("Name LIKE '%" + pattern + "%'"));
    }
  }
}
