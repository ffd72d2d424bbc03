/*
 * Users are stored one row each: Db maps the simple fields, while two more columns hold the rest,
 * Rights as comma-separated enum names and Settings as UserSettings XML. Reads go through Get,
 * which maps the row and then rebuilds both objects. Writes first run Db.Insert or Db.Update,
 * which skip those two fields, and then SaveRightsAndSettings, so the UserId must be known before
 * the second step. Permissions checks ignore the project: a right held is held on every project.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Telrino.OnTime.Settings;

namespace Telrino.OnTime.DataLayer
{
  public class User
  {
    public int UserId;
    public string FirstName = "";
    public string LastName = "";
    public string LoginId = "";
    /// <summary>SHA-256 hex of the password; empty when the user has none.</summary>
    public string Password = "";
    public string WindowsId = "";
    public bool UseWindowsAuth;
    public bool IsActive = true;
    /// <summary>
    /// Not a column of its own; saved to Rights by SaveRightsAndSettings.
    /// </summary>
    public Permissions Permissions = new Permissions();
    public UserSettings Settings = new UserSettings();
  }

  /// <summary>
  /// The rights a user holds; each right is granted on all projects.
  /// </summary>
  public class Permissions
  {
    public List<SecuredFeatures> Features = new List<SecuredFeatures>();
    public List<SecuredProjectFeatures> ProjectFeatures = new List<SecuredProjectFeatures>();

    public static Permissions All()
    {
      Permissions permissions = new Permissions();
      // Takes every member of both enums, so any new member is granted as well.
      permissions.Features.AddRange((SecuredFeatures[])Enum.GetValues(typeof(SecuredFeatures)));
      permissions.ProjectFeatures.AddRange((SecuredProjectFeatures[])Enum.GetValues(typeof(SecuredProjectFeatures)));
      return permissions;
    }

    public bool HasFeatureAccess(SecuredFeatures feature)
    {
      return Features.Contains(feature);
    }

    /// <summary>The project id does not matter: -1 stands for some project, 0 for all.</summary>
    public bool HasProjectFeatureAccess(int projectId, SecuredProjectFeatures feature)
    {
      return ProjectFeatures.Contains(feature);
    }

    /// <summary>{0} (no restriction) when the right is held, else no project.</summary>
    public int[] GetAccessibleProjectsByPrivilege(SecuredProjectFeatures feature)
    {
      return ProjectFeatures.Contains(feature) ? new int[] { 0 } : new int[0];
    }

    internal string ToText()
    {
      // Names from both lists share one string, e.g. "ManageUsers,ViewDefects"; FromText tells
      // them apart by which enum parses each name.
      return string.Join(",", Features.Select(f => f.ToString()).Concat(ProjectFeatures.Select(f => f.ToString())));
    }

    internal static Permissions FromText(string text)
    {
      Permissions permissions = new Permissions();
      // Empty entries are dropped, so an empty Rights value gives no rights.
      foreach (string name in text.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
      {
        SecuredFeatures feature;
        SecuredProjectFeatures projectFeature;
        // SecuredFeatures is tried first and a name neither enum knows is skipped; Enum.TryParse
        // also accepts numeric strings, so "3" yields SecuredFeatures value 3.
        if (Enum.TryParse(name, out feature))
        {
          permissions.Features.Add(feature);
        }
        else if (Enum.TryParse(name, out projectFeature))
        {
          permissions.ProjectFeatures.Add(projectFeature);
        }
      }
      return permissions;
    }
  }

  public class Users
  {
    public static string HashPassword(string password)
    {
      using (SHA256 sha = SHA256.Create())
      {
        // Each hash byte becomes two lower-case hex digits, 64 characters in all.
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password)).Select(b => b.ToString("x2")));
      }
    }

    /// <summary>An active user for the current Windows account, with every right.</summary>
    public User NewWindowsUser(string firstName, string lastName)
    {
      User user = new User();
      user.FirstName = firstName;
      user.LastName = lastName;
      user.LoginId = Environment.UserName;
      // Stored lower-cased, and Get compares with a plain =, so a lookup by WindowsId must pass
      // the lower-cased name.
      user.WindowsId = WindowsIdentity.GetCurrent().Name.ToLower();
      user.UseWindowsAuth = true;
      user.Permissions = Permissions.All();
      return user;
    }

    private User Get(string column, object value)
    {
      // The column name is spliced in as a quoted identifier; the public getters pass only fixed
      // names.
      DataTable table = Db.Query("SELECT * FROM \"Users\" WHERE \"" + column + "\" = @p0", value).Tables[0];
      if (table.Rows.Count == 0)
      {
        return null;
      }
      User user = Db.ToObject<User>(table.Rows[0]);
      // Db.ToObject skips Permissions and Settings, so they are rebuilt here; a NULL Rights reads
      // as "", which gives no rights.
      user.Permissions = Permissions.FromText(table.Rows[0]["Rights"].ToString());
      user.Settings = UserSettings.FromXml(table.Rows[0]["Settings"].ToString());
      return user;
    }

    public User GetByUserId(int userId)
    {
      return Get("UserId", userId);
    }

    public User GetByLoginId(string loginId)
    {
      return Get("LoginId", loginId);
    }

    public User GetByWindowsId(string windowsId)
    {
      return Get("WindowsId", windowsId);
    }

    /// <summary>UserId, FirstName, LastName, LoginId, WindowsId, IsActive and Name of every user.</summary>
    public DataSet GetAllDataSet()
    {
      // Name is the first and last name joined by a space.
      return Db.Query("SELECT \"UserId\", \"FirstName\", \"LastName\", \"LoginId\", \"WindowsId\", \"IsActive\", "
        + "\"FirstName\" || ' ' || \"LastName\" AS \"Name\" FROM \"Users\" ORDER BY \"LastName\", \"FirstName\"");
    }

    public int GetActiveUserCount()
    {
      // Inactive users are not counted.
      return Convert.ToInt32(Db.Scalar("SELECT COUNT(*) FROM \"Users\" WHERE \"IsActive\""));
    }

    public void AddUser(User user)
    {
      // The insert leaves Rights and Settings unwritten; the new UserId must be stored before
      // SaveRightsAndSettings uses it in its WHERE.
      user.UserId = Db.Insert("Users", "UserId", user);
      SaveRightsAndSettings(user);
    }

    public void UpdateUser(User user)
    {
      // Every simple field is written, Password included, so the object must carry the current
      // hash.
      Db.Update("Users", "UserId", user);
      SaveRightsAndSettings(user);
    }

    public void UpdateUserSettings(User user)
    {
      // Writes only Settings, leaving the rights and all other columns as they are.
      Db.Execute("UPDATE \"Users\" SET \"Settings\" = @p0 WHERE \"UserId\" = @p1", user.Settings.ToXml(), user.UserId);
    }

    private void SaveRightsAndSettings(User user)
    {
      Db.Execute("UPDATE \"Users\" SET \"Rights\" = @p0, \"Settings\" = @p1 WHERE \"UserId\" = @p2",
        user.Permissions.ToText(), user.Settings.ToXml(), user.UserId);
    }
  }
}
