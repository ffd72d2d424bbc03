/*
 * Builds one add-or-edit dialog for both defects and features, and the two subclasses add only the
 * fields that differ. Fill loads or creates the item, sets defaults, builds every control in a
 * two-column grid with text tabs below, and then shows each field's value. Save reads each control
 * back into the item's public field of the same name and adds or updates it. The controls and
 * _item are created only when the dialog loads, so Save depends on Fill having run.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Telrino.OnTime.DataLayer;

namespace Telrino.OnTimeWinControls
{
  /// <summary>
  /// The fields the defect and feature forms share. Each control stands for the item's public
  /// field of the same name, read and written through reflection.
  /// </summary>
  public abstract class ItemForm : DialogForm
  {
    /// <summary>
    /// Keys are field names on Defect or Feature; Fill reads and Save writes through this map, so
    /// each key must name a public field of the item.
    /// </summary>
    internal readonly Dictionary<string, Control> _fields = new Dictionary<string, Control>();
    private readonly TabControl _texts = new TabControl();
    private readonly WorkflowStepTypes _type;
    private readonly int _itemId, _workflowStepId;
    internal object _item;
    /// <summary>
    /// Counts the grid cells placed so far; Field uses it for each cell's column and row.
    /// </summary>
    private int _count;

    public User CurrentUser { get; set; }
    public int DefaultProjectId { get; set; }

    internal ItemForm(WorkflowStepTypes type, int itemId, int workflowStepId)
      : base((itemId == 0 ? "Add " : "Edit ") + type.ToString().ToLower(), 684)
    {
      _type = type;
      _itemId = itemId;
      _workflowStepId = workflowStepId;
    }

    /// <summary>Adds the fields of its own kind of item.</summary>
    internal abstract void AddFields();

    internal override void Fill()
    {
      bool isDefect = _type == WorkflowStepTypes.Defect;
      string person = isDefect ? "ReportedById" : "RequestedById";
      _item = _itemId != 0 ? (isDefect ? (object)new Defects().GetByDefectId(_itemId) : new Features().GetByFeatureId(_itemId))
        : isDefect ? (object)new Defect() : new Feature();
      // A new item gets its project and reporter or requester before the controls are built, so
      // Show selects them.
      if (_itemId == 0)
      {
        SetField("ProjectId", DefaultProjectId);
        SetField(person, CurrentUser.UserId);
      }
      // A given workflow step overrides the item's own, for new and existing items alike.
      if (_workflowStepId != 0)
      {
        SetField("WorkflowStepId", _workflowStepId);
      }

      // One user list feeds both person combos.
      DataRow[] users = new Users().GetAllDataSet().Tables[0].Select();
      _fields["Name"] = Row("Name", new TextBox());
      ComboBox project = Combo("Project", "ProjectId", new Projects().GetVisibleProjects(CurrentUser.Permissions).Tables[0].Select(), "ProjectId");
      Combo("Workflow step", "WorkflowStepId", new WorkflowSteps().GetAllDataSet().Tables[0].Select("WorkflowStepType = " + (int)_type), "WorkflowStepId");
      Combo("Assigned to", "AssignedToId", users, "UserId");
      Combo(isDefect ? "Reported by" : "Requested by", person, users, "UserId");
      Combo("Status", "StatusTypeId", new PickLists().GetStatusTypes().Tables[0].Select(), "Id");
      Combo("Priority", "PriorityTypeId", new PickLists().GetPriorityTypes().Tables[0].Select(), "Id");
      Number("Percent complete", "PercentComplete", 100);
      Number("Estimated minutes", "DurationMinutes", 1000000);
      Number("Actual minutes", "ActualMinutes", 1000000);
      Memo("Description", "Description");
      Memo("Notes", "Notes");
      AddFields();
      // Moves past the grid, rounding an odd cell up, e.g. 14 defect cells give 7 rows and 13
      // feature cells also give 7, each 28 high, so 196.
      _y += (_count + 1) / 2 * 28;
      Row(null, _texts, 180);
      // The buttons are placed here, not in the constructor, because the height of the grid is
      // known only now.
      Buttons("OK", "Cancel", DialogResult.Cancel);

      foreach (KeyValuePair<string, Control> field in _fields)
      {
        Show(field.Value, _item.GetType().GetField(field.Key).GetValue(_item));
      }
      // When the item's project is not among the visible ones, the first one is chosen.
      if (project.SelectedIndex < 0 && project.Items.Count > 0)
      {
        project.SelectedIndex = 0;
      }
    }

    private void SetField(string name, object value)
    {
      FieldInfo field = _item.GetType().GetField(name);
      // The control's value is converted to the field's type, e.g. the decimal from a
      // NumericUpDown to an int field.
      field.SetValue(_item, Convert.ChangeType(value, field.FieldType));
    }

    /// <summary>Adds a labelled control to the two-column grid below the name.</summary>
    internal T Field<T>(string label, string field, T control) where T : Control
    {
      // Even cells go left, odd cells right; e.g. the fourth cell (_count 3) goes to x 348, one
      // row of 28 below _y.
      Place(label, control, 12 + _count % 2 * 336, _y + _count / 2 * 28, 324, 0);
      _count++;
      _fields[field] = control;
      return control;
    }

    internal ComboBox Combo(string label, string field, DataRow[] rows, string idColumn)
    {
      ComboBox combo = Field(label, field, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
      foreach (DataRow row in rows)
      {
        // Every row must have a "Name" column for the text shown.
        combo.Items.Add(new Choice(row[idColumn], row["Name"].ToString()));
      }
      return combo;
    }

    private void Number(string label, string field, int maximum)
    {
      Field(label, field, new NumericUpDown { Maximum = maximum });
    }

    /// <summary>A date that may be left out: unchecked stands for OnTimeConstants.MinValidDate.</summary>
    internal void Date(string label, string field)
    {
      Field(label, field, new DateTimePicker { ShowCheckBox = true, Format = DateTimePickerFormat.Short });
    }

    /// <summary>A text field on its own tab below the grid.</summary>
    internal void Memo(string label, string field)
    {
      TabPage page = new TabPage(label);
      TextBox box = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
      page.Controls.Add(box);
      _texts.TabPages.Add(page);
      _fields[field] = box;
    }

    private static void Show(Control control, object value)
    {
      ComboBox combo = control as ComboBox;
      NumericUpDown number = control as NumericUpDown;
      DateTimePicker date = control as DateTimePicker;
      if (combo != null)
      {
        // Values are compared with Equals, so the id's type from the row must match the field's
        // type or nothing is selected.
        combo.SelectedItem = combo.Items.Cast<Choice>().FirstOrDefault(c => c.Value.Equals(value));
      }
      else if (number != null)
      {
        number.Value = Convert.ToDecimal(value);
      }
      else if (date != null)
      {
        // The date the field holds for "no date" unchecks the picker and leaves its shown value as
        // it was.
        if ((DateTime)value != OnTimeConstants.MinValidDate)
        {
          date.Value = (DateTime)value;
        }
        date.Checked = (DateTime)value != OnTimeConstants.MinValidDate;
      }
      else
      {
        // Any other control is a text box and its field must be a string.
        control.Text = (string)value;
      }
    }

    private static object Value(Control control)
    {
      ComboBox combo = control as ComboBox;
      NumericUpDown number = control as NumericUpDown;
      DateTimePicker date = control as DateTimePicker;
      if (combo != null)
      {
        // No selection is written back as 0.
        return combo.SelectedItem == null ? 0 : ((Choice)combo.SelectedItem).Value;
      }
      if (number != null)
      {
        return number.Value;
      }
      if (date != null)
      {
        // Only the date part is kept.
        return date.Checked ? date.Value.Date : OnTimeConstants.MinValidDate;
      }
      return control.Text;
    }

    internal override bool Save()
    {
      // The name is the one required field; nothing is written until it is filled in.
      if (_fields["Name"].Text.Trim() == "")
      {
        return Refuse("Please enter a name.");
      }
      foreach (KeyValuePair<string, Control> field in _fields)
      {
        // Every control is copied into the item before the write, so a refused write still leaves
        // the edited values in the item.
        SetField(field.Key, Value(field.Value));
      }
      try
      {
        if (_item is Defect)
        {
          // Updates pass AuditSources.AddIn and false to UpdateDefect.
          Write<Defect>(new Defects().AddDefect, d => new Defects().UpdateDefect(d, AuditSources.AddIn, false));
        }
        else
        {
          Write<Feature>(new Features().AddFeature, f => new Features().UpdateFeature(f, AuditSources.AddIn, false));
        }
        return true;
      }
      catch (RecordNotUpdatedException)
      {
        // The dialog stays open; the message tells the user to cancel and reopen the item to see
        // the newer values.
        return Refuse("Someone else changed this item since it was opened. Cancel and open it again to see the changes.");
      }
    }

    private void Write<T>(Action<T> add, Action<T> update)
    {
      (_itemId == 0 ? add : update)((T)_item);
    }
  }

  public class AddEditDefectForm : ItemForm
  {
    public AddEditDefectForm() : this(0) { }
    public AddEditDefectForm(int defectId) : this(defectId, 0) { }
    public AddEditDefectForm(int defectId, int workflowStepId) : base(WorkflowStepTypes.Defect, defectId, workflowStepId) { }

    internal override void AddFields()
    {
      // These are the defect's own fields; Fill calls this after the shared fields and before the
      // text tabs.
      Combo("Severity", "SeverityTypeId", new PickLists().GetSeverityTypes().Tables[0].Select(), "Id");
      Field("Build number", "BuildNumber", new TextBox());
      Field("Build of fix", "BuildNumberOfFix", new TextBox());
      Date("Date found", "DateFound");
      Date("Date fixed", "DateFixed");
      Memo("Replication steps", "ReplicationProcedures");
      Memo("Resolution", "Resolution");
    }
  }

  public class AddEditFeatureForm : ItemForm
  {
    public AddEditFeatureForm() : this(0) { }
    public AddEditFeatureForm(int featureId) : this(featureId, 0) { }
    public AddEditFeatureForm(int featureId, int workflowStepId) : base(WorkflowStepTypes.Feature, featureId, workflowStepId) { }

    internal override void AddFields()
    {
      // These are the feature's own fields, added after the shared ones.
      Field("Planned build", "PlannedBuildNumber", new TextBox());
      Date("Start date", "StartDate");
      Date("Due date", "DueDate");
      Date("Completion date", "CompletionDate");
    }
  }
}
