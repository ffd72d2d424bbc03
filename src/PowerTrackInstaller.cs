using System;
using System.Collections;
using System.Configuration.Install;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using EnvDTE;

namespace Telrino.PowerTrack
{
	[RunInstaller(true)]
	public class PowerTrackInstaller : System.Configuration.Install.Installer
	{
		private System.ComponentModel.Container components = null;

		public PowerTrackInstaller()
		{
			// This call is required by the Designer.
			InitializeComponent();
		}

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}
		#endregion

		private bool IsVSRunning()
		{
			System.Diagnostics.Process[] procs = System.Diagnostics.Process.GetProcesses();

			foreach(System.Diagnostics.Process proc in procs)
			{
				// Reading MainModule throws for processes this installer cannot inspect. Those are
				// skipped so one unreadable process does not end the scan.
				try
				{
					if(proc != null && proc.MainModule != null)
					{
						string path = proc.MainModule.FileName;
						path = Path.GetFileName(path);
						if(String.Compare(path,"devenv.exe") == 0)
						{
							return true;
						}
					}
				}
				catch(System.Exception){}
			}
			return false;
		}

		public override void Uninstall(System.Collections.IDictionary savedState)
		{			
			// Blocks until no process named devenv.exe remains. The scan repeats after each OK,
			// and the user has no way to cancel.
			while(IsVSRunning())
				System.Windows.Forms.MessageBox.Show("A running instance of Visual Studio was found.\n\rPlease close all copies of Visual Studio then press OK.","Uninstall");

			// The command is removed here, before base.Uninstall runs the standard uninstall
			// steps.
			DTE oDte = (DTE)new DTEClass();			
			// Item throws ArgumentException for a command that is not there (never added or already
			// removed); that leaves com null and nothing to delete.
			Command com = null;
			try{ com = oDte.Commands.Item("PowerTrack.Connect.PowerTrack",-1); }
			catch(System.ArgumentException){}
			if(com != null)
				com.Delete();
			oDte.Quit();

			base.Uninstall(savedState);
		}

		public override void Install(System.Collections.IDictionary stateSaver)
		{
			base.Install(stateSaver);
		}
	}
}
