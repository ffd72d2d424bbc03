using System;
using System.Data;

namespace Telrino.OnTime.DataLayer
{
  /// <summary>
  /// A saved filter: a DataTable expression over the defect or feature list's columns. Filters are
  /// made outside this program.
  /// </summary>
  public class Filter
  {
    public int FilterId;
    public int UserId;
    public string Name = "";
    public FilterTypes FilterType;
    public bool Private;
    public string FilterString = "";

    /// <summary>True when the expression is not empty and parses against its list's columns.</summary>
    public bool IsFilterValid()
    {
      if (FilterString.Trim() == "")
      {
        return false;
      }
      DataTable columns = (FilterType == FilterTypes.Defect ? new Defects().GetAllDefectsWithNames() : new Features().GetAllFeaturesWithNames()).Tables[0].Clone();
      try
      {
        columns.Select(FilterString);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public string GetSqlFilterString()
    {
      return FilterString;
    }
  }

  public class Filters
  {
    /// <summary>FilterId, Name, FilterType and Private (1 or 0) of the user's private filters and every public one.</summary>
    public DataSet GetByUserId(int userId)
    {
      return Db.Query("SELECT \"FilterId\", \"Name\", \"FilterType\", \"Private\" FROM \"Filters\" "
        + "WHERE \"Private\" = 0 OR \"UserId\" = @p0 ORDER BY \"Name\"", userId);
    }

    public Filter GetByFilterId(int filterId)
    {
      return Db.Get<Filter>("SELECT * FROM \"Filters\" WHERE \"FilterId\" = @p0", filterId);
    }
  }
}
