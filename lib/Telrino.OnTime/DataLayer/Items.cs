/*
 * Defect and Feature mirror their tables field by field, so Db can map them by name, and Defects
 * and Features are the per-table entry points. Both send their list query and update through
 * ItemSql. The list joins in readable names for project, people, status, workflow step and
 * priority. The update treats LastUpdatedDateTime as a version stamp: it refuses a row whose stamp
 * moved since the read, then writes an AuditTrail row. Add sets the stamp before inserting, so a
 * newly added item can later be updated without overwrite.
 */
using System;
using System.Data;

namespace Telrino.OnTime.DataLayer
{
  public class Defect
  {
    public int DefectId;
    public string Name = "";
    public int ProjectId;
    public int AssignedToId;
    public int ReportedById;
    public int StatusTypeId;
    public int PriorityTypeId;
    public int SeverityTypeId;
    public int WorkflowStepId;
    /// <summary>
    /// Held as a byte but bound as an int by Db.
    /// </summary>
    public byte PercentComplete;
    public int DurationMinutes;
    public int ActualMinutes;
    public string BuildNumber = "";
    public string BuildNumberOfFix = "";
    /// <summary>
    /// Starts at today's date with a midnight time.
    /// </summary>
    public DateTime DateFound = DateTime.Today;
    public DateTime DateFixed = OnTimeConstants.MinValidDate;
    public string Description = "";
    public string Notes = "";
    public string ReplicationProcedures = "";
    public string Resolution = "";
    /// <summary>
    /// Must still hold the value last read from the row for an update without overwrite to succeed.
    /// </summary>
    public DateTime LastUpdatedDateTime;
  }

  public class Feature
  {
    public int FeatureId;
    public string Name = "";
    public int ProjectId;
    public int AssignedToId;
    public int RequestedById;
    public int StatusTypeId;
    public int PriorityTypeId;
    public int WorkflowStepId;
    public byte PercentComplete;
    public int DurationMinutes;
    public int ActualMinutes;
    public string PlannedBuildNumber = "";
    public DateTime StartDate = OnTimeConstants.MinValidDate;
    public DateTime DueDate = OnTimeConstants.MinValidDate;
    public DateTime CompletionDate = OnTimeConstants.MinValidDate;
    public string Description = "";
    public string Notes = "";
    /// <summary>
    /// The same stamp role as in Defect.
    /// </summary>
    public DateTime LastUpdatedDateTime;
  }

  /// <summary>
  /// The SQL shared by defects and features: the list with the names of what the ids point to, and
  /// the update that refuses a row changed since it was read and writes an audit row.
  /// </summary>
  internal static class ItemSql
  {
    /// <summary>
    /// personColumn picks the people column joined as alias r and personName names its output;
    /// extraColumns must begin with a comma and extraJoins may refer to alias i, as Defects does
    /// for severity.
    /// </summary>
    internal static DataSet GetAllWithNames(string table, string personColumn, string personName, string extraColumns, string extraJoins)
    {
      // LEFT JOIN with COALESCE keeps items whose ids point at no row, giving '' or 0 instead;
      // durations become H:MM, e.g. 135 minutes gives 2:15 and 5 gives 0:05.
      return Db.Query("SELECT i.*, COALESCE(p.\"Name\", '') AS \"ProjectName\", "
        + "COALESCE(a.\"FirstName\" || ' ' || a.\"LastName\", '') AS \"AssignedToName\", "
        + "COALESCE(r.\"FirstName\" || ' ' || r.\"LastName\", '') AS \"" + personName + "\", "
        + "COALESCE(s.\"Name\", '') AS \"Status\", COALESCE(s.\"DisplayOrder\", 0) AS \"StatusDisplayOrder\", "
        + "COALESCE(w.\"Name\", '') AS \"WorkflowStepName\", "
        + "COALESCE(pr.\"Name\", '') AS \"Priority\", COALESCE(pr.\"DisplayOrder\", 0) AS \"PriorityDisplayOrder\", "
        + "(i.\"DurationMinutes\" / 60) || ':' || lpad((i.\"DurationMinutes\" % 60)::text, 2, '0') AS \"EstimatedDuration\", "
        + "(i.\"ActualMinutes\" / 60) || ':' || lpad((i.\"ActualMinutes\" % 60)::text, 2, '0') AS \"ActualDuration\""
        + extraColumns + " FROM \"" + table + "\" i "
        + "LEFT JOIN \"Projects\" p ON p.\"ProjectId\" = i.\"ProjectId\" "
        + "LEFT JOIN \"Users\" a ON a.\"UserId\" = i.\"AssignedToId\" "
        + "LEFT JOIN \"Users\" r ON r.\"UserId\" = i.\"" + personColumn + "\" "
        + "LEFT JOIN \"StatusTypes\" s ON s.\"Id\" = i.\"StatusTypeId\" "
        + "LEFT JOIN \"WorkflowSteps\" w ON w.\"WorkflowStepId\" = i.\"WorkflowStepId\" "
        + "LEFT JOIN \"PriorityTypes\" pr ON pr.\"Id\" = i.\"PriorityTypeId\" " + extraJoins);
    }

    internal static void Update(string table, string key, object item, ItemTypes type, AuditSources source, bool overwrite)
    {
      // The item must have a public DateTime field named LastUpdatedDateTime.
      System.Reflection.FieldInfo lastUpdated = item.GetType().GetField("LastUpdatedDateTime");
      DateTime readAt = (DateTime)lastUpdated.GetValue(item);
      // The new stamp is set before Db.Update so it is written with the row, while readAt becomes
      // the condition: the row changes only if its stored stamp still equals the one read.
      lastUpdated.SetValue(item, Db.Now());
      // Zero rows means the row was changed since it was read or no longer exists; with overwrite
      // the condition is dropped, so only a missing row gives zero.
      if (Db.Update(table, key, item, overwrite ? null : "LastUpdatedDateTime", readAt) == 0)
      {
        // Puts the old stamp back so the object still matches the row it was read from, e.g. for a
        // retry with overwrite.
        lastUpdated.SetValue(item, readAt);
        throw new RecordNotUpdatedException();
      }
      // The audit time is the new stamp just written to the row.
      Db.Execute("INSERT INTO \"AuditTrail\" (\"ItemType\", \"ItemId\", \"Source\", \"AuditDateTime\") VALUES (@p0, @p1, @p2, @p3)",
        type, item.GetType().GetField(key).GetValue(item), source, lastUpdated.GetValue(item));
    }
  }

  public class Defects
  {
    /// <summary>
    /// Appended to the shared select list, hence the leading comma.
    /// </summary>
    private const string SeverityColumns = ", COALESCE(sv.\"Name\", '') AS \"Severity\", COALESCE(sv.\"DisplayOrder\", 0) AS \"SeverityDisplayOrder\"";
    /// <summary>
    /// Refers to alias i, the item table of the shared query.
    /// </summary>
    private const string SeverityJoin = "LEFT JOIN \"SeverityTypes\" sv ON sv.\"Id\" = i.\"SeverityTypeId\"";

    public DataSet GetAllDefectsWithNames()
    {
      return ItemSql.GetAllWithNames("Defects", "ReportedById", "ReportedByName", SeverityColumns, SeverityJoin);
    }

    public Defect GetByDefectId(int defectId)
    {
      return Db.Get<Defect>("SELECT * FROM \"Defects\" WHERE \"DefectId\" = @p0", defectId);
    }

    public void AddDefect(Defect defect)
    {
      // Stamped first so the inserted row carries the same value the object now holds.
      defect.LastUpdatedDateTime = Db.Now();
      // The key generated by the database is written back into the object.
      defect.DefectId = Db.Insert("Defects", "DefectId", defect);
    }

    /// <summary>With overwrite false, a defect changed since it was read throws RecordNotUpdatedException.</summary>
    public void UpdateDefect(Defect defect, AuditSources source, bool overwrite)
    {
      ItemSql.Update("Defects", "DefectId", defect, ItemTypes.Defect, source, overwrite);
    }

    public void Delete(int defectId)
    {
      // Deletes only this row and writes no audit row.
      Db.Execute("DELETE FROM \"Defects\" WHERE \"DefectId\" = @p0", defectId);
    }
  }

  public class Features
  {
    public DataSet GetAllFeaturesWithNames()
    {
      // Features have no severity, so no extra columns or joins.
      return ItemSql.GetAllWithNames("Features", "RequestedById", "RequestedByName", "", "");
    }

    public Feature GetByFeatureId(int featureId)
    {
      return Db.Get<Feature>("SELECT * FROM \"Features\" WHERE \"FeatureId\" = @p0", featureId);
    }

    public void AddFeature(Feature feature)
    {
      // Stamped first for the same reason as AddDefect.
      feature.LastUpdatedDateTime = Db.Now();
      feature.FeatureId = Db.Insert("Features", "FeatureId", feature);
    }

    /// <summary>With overwrite false, a feature changed since it was read throws RecordNotUpdatedException.</summary>
    public void UpdateFeature(Feature feature, AuditSources source, bool overwrite)
    {
      ItemSql.Update("Features", "FeatureId", feature, ItemTypes.Feature, source, overwrite);
    }

    public void Delete(int featureId)
    {
      // Deletes only this row and writes no audit row.
      Db.Execute("DELETE FROM \"Features\" WHERE \"FeatureId\" = @p0", featureId);
    }
  }
}
