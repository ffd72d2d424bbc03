/*
 * Enumerations, constants and exceptions shared by the data layer, plus DataTools helpers for
 * resources and DataTable filter text. Enum values reach the database as their int through Db, so
 * the explicit numbers of ItemTypes, FilterTypes and WorkflowStepTypes are what rows hold.
 * SecuredFeatures and SecuredProjectFeatures are instead saved by name in a user's Rights text, so
 * renaming a member drops that right from stored users.
 */
using System;
using System.Resources;
using System.Text;

namespace Telrino.OnTime.DataLayer
{
  /// <summary>
  /// Stored as the ItemType of an AuditTrail row.
  /// </summary>
  public enum ItemTypes { Defect = 0, Feature = 1 }

  public enum FilterTypes { Defect = 0, Feature = 1 }

  public enum WorkflowStepTypes { Defect = 0, Feature = 1 }

  public enum ForceEditTypes { Entire, Description, Notes, ReproduceSteps, Resolution }

  public enum CompletionDateTypes { Clear, Set }

  /// <summary>
  /// Stored as 0 in AuditTrail.
  /// </summary>
  public enum AuditSources { AddIn }

  public enum SecuredFeatures { ManageUsers }

  public enum SecuredProjectFeatures
  {
    ViewDefects, AddNewDefects, EditDefects, DeleteDefects, WorkflowDefects,
    ViewFeatures, AddNewFeatures, EditFeatures, DeleteFeatures, WorkflowFeatures,
    AddNewProjects, EditProjects, DeleteProjects
  }

  public class OnTimeConstants
  {
    /// <summary>Stands for "no date".</summary>
    public static readonly DateTime MinValidDate = new DateTime(1900, 1, 1);
    /// <summary>
    /// UpgradeDatabase writes this and the next constant to DbVersion as Version and
    /// MinPowerTrackVersion.
    /// </summary>
    public const int CurrentPowerTrackDBVersion = 1001;
    public const int CurrentPowerTrackProductVersion = 100;
    public const int CurrentWinKeyVersion = 1;
    public const int CurrentWebKeyVersion = 1;
    public const int CurrentPowerTrackKeyVersion = 1;
  }

  public class UnknownDBVersionException : Exception
  {
    public UnknownDBVersionException(Exception inner) : base("The database version cannot be read.", inner) { }
  }

  public class RecordNotUpdatedException : Exception
  {
    /// <summary>
    /// Thrown by ItemSql.Update when no row matched the key and stamp.
    /// </summary>
    public RecordNotUpdatedException() : base("The record was changed by someone else since it was read.") { }
  }

  public class DataTools
  {
    public static ResourceManager GetResourceManager()
    {
      return new ResourceManager("Telrino.OnTime.OnTime", typeof(DataTools).Assembly);
    }

    /// <summary>
    /// Makes s safe inside a quoted DataTable LIKE pattern: quotes are doubled, and the wildcard
    /// and bracket characters are bracketed so they match themselves.
    /// </summary>
    public static string PrepareSqlString(string s)
    {
      StringBuilder result = new StringBuilder();
      // Example: O'B*[x] becomes O''B[*][[]x[]].
      foreach (char c in s)
      {
        if (c == '\'')
        {
          result.Append("''");
        }
        else if (c == '*' || c == '%' || c == '[' || c == ']')
        {
          result.Append('[').Append(c).Append(']');
        }
        else
        {
          result.Append(c);
        }
      }
      return result.ToString();
    }

    public static string GetCSVFromArray(int[] values)
    {
      // Both null and an empty array give ""; {3, 7} gives "3,7".
      return values == null ? "" : string.Join(",", Array.ConvertAll(values, v => v.ToString()));
    }
  }
}
