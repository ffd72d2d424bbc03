// Stands in for Visual Studio: loads the PowerTrack add-in (Connect) as Visual Studio does on its
// first start after installation, runs its command and shows the tool window until it is closed.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Telrino.PowerTrack;

namespace PowerTrackHost
{
  public static class Host
  {
    public const string CommandName = "PowerTrack.Connect.PowerTrack";
    public static DTE2 Dte;
    private static Connect _connect;
    private static Array _custom = new object[0];

    [STAThread]
    public static void Main()
    {
      // Closing the window disposes it and the control, which saves the user's settings.
      Application.Run(Start(true));
      _connect.OnBeginShutdown(ref _custom);
      _connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
    }

    // Connects the add-in and runs its command; returns the tool window it made. With show false
    // the window is made but not shown, so the control's Load (and its dialogs) does not run.
    public static Form Start(bool show)
    {
      Form window = null;
      Dictionary<string, Command> commands = new Dictionary<string, Command>();
      Commands2 cmds = Stub.Make<Commands2>((n, a) =>
      {
        if (n == "AddNamedCommand2")
        {
          // A command is known by "<add-in ProgID>.<name>"; adding a known one throws ArgumentException.
          string full = ((AddIn)a[0]).ProgID + "." + a[1];
          Command command = Stub.Make<Command>((m, b) =>
          {
            if (m != "Delete")
              return Stub.No(m);
            commands.Remove(full);
            return null;
          });
          commands.Add(full, command);
          return command;
        }
        if (n == "Item")
        {
          Command command;
          if (!commands.TryGetValue((string)a[0], out command))
            throw new ArgumentException("The command \"" + a[0] + "\" does not exist.");
          return command;
        }
        return Stub.No(n);
      });
      Windows2 windows = Stub.Make<Windows2>((n, a) =>
      {
        if (n != "CreateToolWindow2")
          return Stub.No(n);
        // A tool window is a form holding the control made from the given assembly and class.
        Control control = (Control)Assembly.LoadFrom((string)a[1]).CreateInstance((string)a[2]);
        control.Dock = DockStyle.Fill;
        Form form = new Form();
        form.Text = (string)a[3];
        form.Size = new Size(1100, 500);
        form.Controls.Add(control);
        a[5] = control;
        window = form;
        return Stub.Make<Window>((m, b) =>
        {
          if (m != "set_Visible")
            return Stub.No(m);
          if (show)
            form.Visible = (bool)b[0];
          return null;
        });
      });
      Dte = Stub.Make<DTE2>((n, a) => n == "get_Commands" ? cmds : n == "get_Windows" ? windows : Stub.No(n));
      string progId = Marshal.GenerateProgIdForType(typeof(Connect));
      AddIn addIn = Stub.Make<AddIn>((n, a) => n == "get_ProgID" ? progId : Stub.No(n));

      _connect = new Connect();
      _connect.OnConnection(Dte, ext_ConnectMode.ext_cm_UISetup, addIn, ref _custom);
      _connect.OnConnection(Dte, ext_ConnectMode.ext_cm_Startup, addIn, ref _custom);
      _connect.OnStartupComplete(ref _custom);
      // Visual Studio runs a command only when its add-in reports it enabled.
      vsCommandStatus status = vsCommandStatus.vsCommandStatusUnsupported;
      object text = null, variantIn = null, variantOut = null;
      bool handled = false;
      _connect.QueryStatus(CommandName, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
      if ((status & vsCommandStatus.vsCommandStatusEnabled) != 0)
        _connect.Exec(CommandName, vsCommandExecOption.vsCommandExecOptionDoDefault, ref variantIn, ref variantOut, ref handled);
      return window;
    }
  }
}
