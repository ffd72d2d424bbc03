using System;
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
  }
}
