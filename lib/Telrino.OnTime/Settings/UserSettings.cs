/*
 * Turns a user's settings into an XML string and back with XmlSerializer, so they can be kept in
 * one text value. A missing value yields a fresh object with every default.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Telrino.OnTime.Settings
{
  /// <summary>
  /// A user's own settings, stored as XML in the user's database row.
  /// </summary>
  public class UserSettings
  {
    public AddInSettings AddInSettings = new AddInSettings();

    public string ToXml()
    {
      StringWriter writer = new StringWriter();
      new XmlSerializer(typeof(UserSettings)).Serialize(writer, this);
      return writer.ToString();
    }

    public static UserSettings FromXml(string xml)
    {
      // A null or empty value, as for a user who never saved settings, gives the defaults instead
      // of a parse error.
      if (string.IsNullOrEmpty(xml))
      {
        return new UserSettings();
      }
      return (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(new StringReader(xml));
    }
  }

  public class AddInSettings
  {
    public string SearchString = "";
    public string SearchField = "";
    public int SelectedProjectId = 0;
    public int SelectedDefectsFilterId = 0;
    public int SelectedFeaturesFilterId = 0;
    public string ProjectTreeViewState = "";
    public bool ShowManageProjects = false;
    public int ManageProjectsWidth = 200;
    public string SortString = "";
    /// <summary>
    /// Null here, like an empty array, makes AddInItemGridSettings.SetSettings build its default
    /// columns.
    /// </summary>
    public ColumnSetting[] ItemGridSettings = null;
  }
}
