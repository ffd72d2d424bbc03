/*
 * Registers one named command with Visual Studio during UI setup and, when that command runs,
 * creates a tool window hosting PowerTrackControl and makes it visible. OnConnection stores the
 * host application and the add-in object, and Exec needs both, so OnConnection must run before
 * Exec. QueryStatus and Exec act only on the command's full name. The other IDTExtensibility2
 * callbacks do nothing.
 */
using System;
using System.Runtime.InteropServices;
using Extensibility;
using EnvDTE;
using EnvDTE80;

namespace Telrino.PowerTrack
{
  /// <summary>
  /// The add-in object Visual Studio loads: adds the PowerTrack command and shows the tool window.
  /// </summary>
  [ComVisible(true), ProgId("PowerTrack.Connect")]
  public class Connect : IDTExtensibility2, IDTCommandTarget
  {
    /// <summary>
    /// The add-in's ProgID "PowerTrack.Connect" plus the short name "PowerTrack" given to
    /// AddNamedCommand2; only this full name reaches QueryStatus and Exec.
    /// </summary>
    private const string CommandName = "PowerTrack.Connect.PowerTrack";
    private DTE2 _application;
    private AddIn _addIn;
    private Window _toolWindow;

    public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
    {
      _application = (DTE2)application;
      _addIn = (AddIn)addInInst;
      // UISetup comes once, after installation: the command is made then and kept by Visual Studio.
      if (connectMode == ext_ConnectMode.ext_cm_UISetup)
      {
        object[] contextGuids = new object[] { };
        ((Commands2)_application.Commands).AddNamedCommand2(_addIn, "PowerTrack", "PowerTrack",
          "Shows the PowerTrack window", true, 59, ref contextGuids,
          (int)(vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled),
          (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
      }
    }

    public void OnDisconnection(ext_DisconnectMode disconnectMode, ref Array custom)
    {
    }

    public void OnAddInsUpdate(ref Array custom)
    {
    }

    public void OnStartupComplete(ref Array custom)
    {
    }

    public void OnBeginShutdown(ref Array custom)
    {
    }

    public void QueryStatus(string commandName, vsCommandStatusTextWanted neededText, ref vsCommandStatus status, ref object commandText)
    {
      // For any other command name, status is left as the caller passed it.
      if (commandName == CommandName)
        status = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
    }

    public void Exec(string commandName, vsCommandExecOption executeOption, ref object variantIn, ref object variantOut, ref bool handled)
    {
      if (commandName == CommandName)
      {
        // The window is made on the first run only; later runs show it again.
        if (_toolWindow == null)
        {
          object control = null;
          // The control class is loaded by name from this assembly's own file; the host fills
          // control with the created instance, but only the window is kept.
          _toolWindow = ((Windows2)_application.Windows).CreateToolWindow2(_addIn, GetType().Assembly.Location,
            "Telrino.PowerTrack.PowerTrackControl", "PowerTrack", "{4caec81f-6140-4612-b014-d8e3a36b7f61}", ref control);
        }
        _toolWindow.Visible = true;
        // Tells the caller the command was carried out here.
        handled = true;
      }
    }
  }
}
