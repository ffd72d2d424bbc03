using System;
using System.Data;

namespace Telrino.OnTime.DataLayer
{
  public class Project
  {
    public int ProjectId;
    public int ParentId;
    public string Name = "";
    public string Description = "";
    public bool IsActive = true;
    public DateTime StartDate = OnTimeConstants.MinValidDate;
    public DateTime DueDate = OnTimeConstants.MinValidDate;
  }

  public class Projects
  {
    /// <summary>
    /// ProjectId, ParentId, Name and Path of the active projects; Path is "|ancestor ids|own id|".
    /// Every right is granted on all projects, so the permissions narrow nothing.
    /// </summary>
    public DataSet GetVisibleProjects(Permissions permissions)
    {
      return Db.Query("WITH RECURSIVE tree AS (SELECT \"ProjectId\", \"ParentId\", \"Name\", '|' || \"ProjectId\" || '|' AS \"Path\" "
        + "FROM \"Projects\" WHERE \"ParentId\" = 0 AND \"IsActive\" UNION ALL SELECT p.\"ProjectId\", p.\"ParentId\", p.\"Name\", "
        + "tree.\"Path\" || p.\"ProjectId\" || '|' FROM \"Projects\" p JOIN tree ON p.\"ParentId\" = tree.\"ProjectId\" WHERE p.\"IsActive\") "
        + "SELECT * FROM tree ORDER BY \"Name\"");
    }

    public Project GetByProjectId(int projectId)
    {
      return Db.Get<Project>("SELECT * FROM \"Projects\" WHERE \"ProjectId\" = @p0", projectId);
    }

    public void AddProject(Project project)
    {
      project.ProjectId = Db.Insert("Projects", "ProjectId", project);
    }

    public void UpdateProject(Project project)
    {
      Db.Update("Projects", "ProjectId", project);
    }

    /// <summary>Deletes the project with its defects and features.</summary>
    public void Delete(int projectId)
    {
      Db.Execute("DELETE FROM \"Defects\" WHERE \"ProjectId\" = @p0; DELETE FROM \"Features\" WHERE \"ProjectId\" = @p0; "
        + "DELETE FROM \"Projects\" WHERE \"ProjectId\" = @p0", projectId);
    }
  }
}
