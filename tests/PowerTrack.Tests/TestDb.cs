using System;
using Npgsql;
using Telrino.OnTime.DataLayer;
using Xunit;

// Every test shares one database and the data layer's one connection string.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PowerTrack.Tests
{
  internal static class TestDb
  {
    internal static readonly string ConString = Environment.GetEnvironmentVariable("POWERTRACK_TEST_DB");

    /// <summary>Points the data layer at the test database, with the current schema.</summary>
    internal static OnTimeDatabase Prepare()
    {
      OnTimeDatabase database = new OnTimeDatabase(ConString);
      database.UpgradeDatabase();
      return database;
    }

    internal static void Sql(string sql)
    {
      using (NpgsqlConnection connection = new NpgsqlConnection(ConString))
      {
        connection.Open();
        new NpgsqlCommand(sql, connection).ExecuteNonQuery();
      }
    }

    /// <summary>
    /// Empties the test database and sets it up anew: the administrator for this account, projects
    /// Parent > Child and Other, defect "Crash" (Child) and "Slow" (Other), feature "Export" (Parent).
    /// </summary>
    internal static void Reset()
    {
      Sql("DROP SCHEMA public CASCADE; CREATE SCHEMA public");
      Prepare();
      Projects projects = new Projects();
      Project parent = new Project { Name = "Parent" }, child = new Project { Name = "Child" }, other = new Project { Name = "Other" };
      projects.AddProject(parent);
      child.ParentId = parent.ProjectId;
      projects.AddProject(child);
      projects.AddProject(other);
      new Defects().AddDefect(new Defect { Name = "Crash", ProjectId = child.ProjectId, Notes = "it's 50% done", StatusTypeId = 1, WorkflowStepId = 1 });
      new Defects().AddDefect(new Defect { Name = "Slow", ProjectId = other.ProjectId, PercentComplete = 80, StatusTypeId = 2, WorkflowStepId = 1 });
      new Features().AddFeature(new Feature { Name = "Export", ProjectId = parent.ProjectId, StatusTypeId = 1, WorkflowStepId = 7 });
    }
  }
}
