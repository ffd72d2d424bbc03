/*
 * Holds the column layout of the item list: name, sort field, header, width, format, visibility
 * and order for each column. SetSettings loads a working list from saved settings, or from the
 * built-in defaults when none are saved. SetColumnWidths and SetColumnOrder then update that list
 * by column index. GetSettings hands back sorted copies for storing, so the working list and the
 * stored array never share objects.
 */
using System;
using System.Collections;

namespace Telrino.OnTime.Settings
{
  /// <summary>
  /// One column of the item list. Columns sort by Order.
  /// </summary>
  public class ColumnSetting : IComparable
  {
    public string DataFieldName = "";
    public string DataSortName = "";
    public string HeaderName = "";
    public bool HeaderNameIsResource = true;
    public bool IsVisible = true;
    public int Size = 100;
    public string FormatString = "";
    public int Order = 0;

    public int CompareTo(object obj)
    {
      // The argument is cast without a check, so sorting a mix that holds anything but
      // ColumnSetting throws InvalidCastException; columns with equal Order have no fixed relative
      // position after Array.Sort.
      return Order.CompareTo(((ColumnSetting)obj).Order);
    }

    public ColumnSetting Clone()
    {
      // Every field is a string or a value type, so the shallow copy can be edited without
      // touching the original.
      return (ColumnSetting)MemberwiseClone();
    }
  }

  /// <summary>
  /// The working copy of the item list's columns. ColumnSettings keeps the sequence of the list's
  /// columns; GetSettings hands out copies sorted by Order.
  /// </summary>
  public class AddInItemGridSettings
  {
    // Field, sort field, width and format of the default columns; the header is the resource "col" + field.
    private static readonly string[][] DefaultColumns = new string[][] {
      new string[] { "ItemId", "ItemId", "50", "" },
      new string[] { "Name", "Name", "250", "" },
      new string[] { "ProjectName", "ProjectName", "100", "" },
      new string[] { "AssignedToName", "AssignedToName", "100", "" },
      new string[] { "ReportedByName", "ReportedByName", "100", "" },
      new string[] { "Status", "StatusDisplayOrder", "80", "" },
      new string[] { "WorkflowStepName", "WorkflowStepName", "90", "" },
      new string[] { "Priority", "PriorityDisplayOrder", "70", "" },
      new string[] { "Severity", "SeverityDisplayOrder", "70", "" },
      new string[] { "PercentComplete", "PercentComplete", "60", "{0}%" },
      new string[] { "EstimatedDuration", "DurationMinutes", "70", "" },
      new string[] { "ActualDuration", "ActualMinutes", "70", "" },
      new string[] { "BuildNumber", "BuildNumber", "70", "" },
      new string[] { "BuildNumberOfFix", "BuildNumberOfFix", "70", "" },
      new string[] { "DateFound", "DateFound", "80", "{0:d}" },
      new string[] { "DateFixed", "DateFixed", "80", "{0:d}" },
      new string[] { "StartDate", "StartDate", "80", "{0:d}" },
      new string[] { "DueDate", "DueDate", "80", "{0:d}" },
      new string[] { "CompletionDate", "CompletionDate", "80", "{0:d}" },
      new string[] { "LastModifiedDate", "LastModifiedDate", "110", "{0:g}" } };

    /// <summary>
    /// The index of each entry is the column index that SetColumnWidths and SetColumnOrder pair
    /// with their arrays, so this sequence is never reordered here, only the Order values.
    /// </summary>
    public ArrayList ColumnSettings = new ArrayList();

    public void SetSettings(ColumnSetting[] settings)
    {
      ColumnSettings.Clear();
      // A null or empty array falls back to the defaults; given settings are cloned so later edits
      // here leave the caller's array unchanged.
      if (settings != null && settings.Length > 0)
      {
        foreach (ColumnSetting setting in settings)
        {
          ColumnSettings.Add(setting.Clone());
        }
        return;
      }
      for (int i = 0; i < DefaultColumns.Length; i++)
      {
        ColumnSetting setting = new ColumnSetting();
        setting.DataFieldName = DefaultColumns[i][0];
        setting.DataSortName = DefaultColumns[i][1];
        setting.HeaderName = "col" + DefaultColumns[i][0];
        setting.Size = int.Parse(DefaultColumns[i][2]);
        setting.FormatString = DefaultColumns[i][3];
        // Order follows the table row, e.g. the sixth row gives field "Status", sort
        // "StatusDisplayOrder", header "colStatus", width 80 and Order 5.
        setting.Order = i;
        ColumnSettings.Add(setting);
      }
    }

    public ColumnSetting[] GetSettings()
    {
      ColumnSetting[] settings = new ColumnSetting[ColumnSettings.Count];
      for (int i = 0; i < settings.Length; i++)
      {
        settings[i] = ((ColumnSetting)ColumnSettings[i]).Clone();
      }
      // Only the copies are sorted, so ColumnSettings keeps its sequence.
      Array.Sort(settings);
      return settings;
    }

    public void SetColumnWidths(int[] widths)
    {
      // Pairs by index up to the shorter of the two, so extra widths are ignored and columns
      // without one keep their size.
      for (int i = 0; i < widths.Length && i < ColumnSettings.Count; i++)
      {
        ColumnSetting setting = (ColumnSetting)ColumnSettings[i];
        // A hidden column is 0 wide on screen; its saved width is kept for when it is shown again.
        if (setting.IsVisible)
        {
          setting.Size = widths[i];
        }
      }
    }

    public void SetColumnOrder(int[] orders)
    {
      // Orders are taken as given, with no check for duplicates or gaps.
      for (int i = 0; i < orders.Length && i < ColumnSettings.Count; i++)
      {
        ((ColumnSetting)ColumnSettings[i]).Order = orders[i];
      }
    }
  }
}
