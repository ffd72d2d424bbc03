using System;
using System.Collections;
using System.Windows.Forms;
using PowerTrackHost;
using Telrino.PowerTrack;
using Xunit;

namespace PowerTrack.Tests
{
  public class StartTests
  {
    // Runs the stand-in host's sequence (UISetup, Startup, QueryStatus, Exec) with the tool window
    // made but not shown: showing it would run the control's Load, whose trial prompt and database
    // dialogs wait for a user.
    [Fact]
    public void CommandIsAddedAndItsExecMakesTheToolWindow()
    {
      using (Form window = Host.Start(false))
      {
        Assert.NotNull(Host.Dte.Commands.Item("PowerTrack.Connect.PowerTrack", -1));
        Assert.IsType<PowerTrackControl>(window.Controls[0]);
      }
    }

    // Mono has no COM: once past the check for a running Visual Studio, Uninstall stops at
    // new DTEClass(), which needs ole32.dll.
    [Fact]
    public void InstallCompletesAndUninstallReachesTheDte()
    {
      PowerTrackInstaller installer = new PowerTrackInstaller();
      installer.Install(new Hashtable());
      DllNotFoundException e = Assert.Throws<DllNotFoundException>(() => installer.Uninstall(new Hashtable()));
      Assert.Contains("ole32", e.Message);
    }
  }
}
