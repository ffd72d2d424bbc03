using System;
using System.IO;
using System.Security.Principal;
using Npgsql;

namespace Telrino.OnTime.DataLayer
{
  public class MinProductVersions
  {
    public int MinPowerTrackVersion;
  }

  /// <summary>
  /// The database as a whole. The connection string given to the latest instance is the one every
  /// data class uses.
  /// </summary>
  public class OnTimeDatabase
  {
    internal static string ConnectionString = "";

    public OnTimeDatabase(string conString)
    {
      ConnectionString = conString;
    }

    public bool CanConnect()
    {
      try
      {
        using (NpgsqlConnection connection = Db.Open())
        {
          return true;
        }
      }
      catch (Exception)
      {
        return false;
      }
    }

    public int GetDatabaseVersion()
    {
      try
      {
        return Convert.ToInt32(Db.Scalar("SELECT \"Version\" FROM \"DbVersion\""));
      }
      catch (Exception ex) when (ex is PostgresException || ex is InvalidCastException)
      {
        throw new UnknownDBVersionException(ex);
      }
    }

    public MinProductVersions GetMinProductVersions()
    {
      try
      {
        return Db.Get<MinProductVersions>("SELECT \"MinPowerTrackVersion\" FROM \"DbVersion\"");
      }
      catch (PostgresException)
      {
        return null;
      }
    }

    /// <summary>
    /// Creates or completes the schema with its seed data, writes the current version and, when
    /// there is no user yet, adds an administrator for the current Windows account.
    /// </summary>
    public void UpgradeDatabase()
    {
      using (Stream stream = typeof(OnTimeDatabase).Assembly.GetManifestResourceStream("Telrino.OnTime.Schema.sql"))
      {
        Db.Execute(new StreamReader(stream).ReadToEnd());
      }
      Db.Execute("UPDATE \"DbVersion\" SET \"Version\" = @p0, \"MinPowerTrackVersion\" = @p1",
        OnTimeConstants.CurrentPowerTrackDBVersion, OnTimeConstants.CurrentPowerTrackProductVersion);

      Users users = new Users();
      if (Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM \"Users\"")) == 0)
      {
        users.AddUser(users.NewWindowsUser("Administrator", ""));
      }
    }
  }
}
