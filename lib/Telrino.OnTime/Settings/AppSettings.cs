/*
 * Saves and loads the program's settings file as XML through XmlSerializer, and remembers the path
 * last read or written so the parameterless Serialize writes back to the same file.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Telrino.OnTime.Settings
{
  /// <summary>
  /// The program's settings file: connection string, registration and trial state.
  /// </summary>
  public class AppSettings
  {
    public string ConString = "";
    public RegistrationInfo RegistrationInfo = new RegistrationInfo();
    public bool DemoFirstRun = true;
    public DateTime DemoExpireDate;

    /// <summary>
    /// Being private, the path is not written to the XML; Deserialize or Serialize(path) must run
    /// first, or Serialize() passes a null path.
    /// </summary>
    private string _path;

    public static AppSettings Deserialize(string path)
    {
      using (FileStream stream = File.OpenRead(path))
      {
        AppSettings settings = (AppSettings)new XmlSerializer(typeof(AppSettings)).Deserialize(stream);
        settings._path = path;
        return settings;
      }
    }

    public void Serialize(string path)
    {
      _path = path;
      // File.Create overwrites any existing file, so every save replaces the whole file.
      using (FileStream stream = File.Create(path))
      {
        new XmlSerializer(typeof(AppSettings)).Serialize(stream, this);
      }
    }

    public void Serialize()
    {
      Serialize(_path);
    }
  }

  public class RegistrationInfo
  {
    public string ProductKey = "";
    public string CompanyName = "";
  }
}
