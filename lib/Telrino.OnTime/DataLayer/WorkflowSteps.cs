using System;
using System.Data;

namespace Telrino.OnTime.DataLayer
{
  /// <summary>
  /// A step an item can be moved to, and what moving it there does. ReassignUserId -1 stands for the
  /// current user.
  /// </summary>
  public class WorkflowStep
  {
    public int WorkflowStepId;
    public string Name = "";
    public WorkflowStepTypes WorkflowStepType;
    public bool ForceEdit;
    public ForceEditTypes EditType;
    public bool SetStatus;
    public int StatusTypeId;
    public bool SetPercentComplete;
    public int PercentComplete;
    public bool SetCompletionDate;
    public CompletionDateTypes CompletionDate;
    public bool ReassignItem;
    public int ReassignUserId;
  }

  public class WorkflowSteps
  {
    /// <summary>WorkflowStepId, Name and WorkflowStepType of every step.</summary>
    public DataSet GetAllDataSet()
    {
      return Db.Query("SELECT \"WorkflowStepId\", \"Name\", \"WorkflowStepType\" FROM \"WorkflowSteps\" ORDER BY \"WorkflowStepId\"");
    }

    public WorkflowStep GetByWorkflowStepId(int workflowStepId)
    {
      return Db.Get<WorkflowStep>("SELECT * FROM \"WorkflowSteps\" WHERE \"WorkflowStepId\" = @p0", workflowStepId);
    }
  }

  /// <summary>The status, priority and severity lists: Id, Name, DisplayOrder.</summary>
  public class PickLists
  {
    public DataSet GetStatusTypes()
    {
      return Db.Query("SELECT * FROM \"StatusTypes\" ORDER BY \"DisplayOrder\"");
    }

    public DataSet GetPriorityTypes()
    {
      return Db.Query("SELECT * FROM \"PriorityTypes\" ORDER BY \"DisplayOrder\"");
    }

    public DataSet GetSeverityTypes()
    {
      return Db.Query("SELECT * FROM \"SeverityTypes\" ORDER BY \"DisplayOrder\"");
    }
  }
}
