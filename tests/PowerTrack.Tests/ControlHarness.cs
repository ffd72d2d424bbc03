using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;
using Telrino.PowerTrack;

namespace PowerTrack.Tests
{
  /// <summary>
  /// Hosts a PowerTrackControl in a form, as the tool window does, and answers the modal dialogs it
  /// opens: every dialog's title (and a message box's text) is recorded in Seen, then handed to
  /// Answer, which fills it in and closes it.
  /// </summary>
  internal sealed class ControlHarness : IDisposable
  {
    internal static readonly string SettingsPath = Path.Combine(Path.GetDirectoryName(typeof(PowerTrackControl).Assembly.Location), "PowerTrack.config");
    internal readonly Form Form = new Form { Width = 1100, Height = 500 };
    internal readonly PowerTrackControl Control = new PowerTrackControl { Dock = DockStyle.Fill };
    internal readonly List<string> Seen = new List<string>();
    internal Action<Form> Answer;
    private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 50 };
    private readonly HashSet<Form> _answered = new HashSet<Form>();

    /// <summary>Writes a new settings file for the test database, without a licence key.</summary>
    internal static AppSettings WriteSettings(string conString)
    {
      File.Delete(Path.Combine(Path.GetDirectoryName(SettingsPath), "OnTime.config"));
      AppSettings settings = new AppSettings { ConString = conString };
      settings.Serialize(SettingsPath);
      return settings;
    }

    /// <summary>Shows the control (its Load runs the start checks) and waits for the list.</summary>
    internal ControlHarness(Action<Form> answer)
    {
      Answer = answer;
      _timer.Tick += delegate
      {
        foreach (Form form in Application.OpenForms)
        {
          if (form.Modal && _answered.Add(form))
          {
            FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
            Seen.Add(form.Text + (text == null ? "" : ": " + text.GetValue(form)));
            Answer(form);
            break;
          }
        }
      };
      _timer.Start();
      Form.Controls.Add(Control);
      Form.Show();
      Settle();
    }

    internal User User { get { return Get<User>("_currentUser"); } }

    internal T Get<T>(string field)
    {
      return (T)typeof(PowerTrackControl).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Control);
    }

    internal ListView List { get { return Get<ListView>("itemsListView"); } }

    /// <summary>The names in the list, top to bottom.</summary>
    internal string Names()
    {
      List<string> names = new List<string>();
      foreach (ListViewItem item in List.Items)
      {
        names.Add(item.SubItems[1].Text);
      }
      return string.Join(",", names);
    }

    /// <summary>Clicks a toolbar button or menu item of the control, named by its field.</summary>
    internal void Click(string field)
    {
      Click(Get<object>(field));
    }

    internal void Click(object item)
    {
      ((ToolStripItem)typeof(TD.SandBar.ToolbarItemBase).GetField("Item", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item)).PerformClick();
      Settle();
    }

    /// <summary>Calls one of the control's private methods, as its events do.</summary>
    internal void Call(string method, params object[] args)
    {
      typeof(PowerTrackControl).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Control, args);
      Settle();
    }

    /// <summary>Selects the list row of the named item.</summary>
    internal void Select(string name)
    {
      foreach (ListViewItem item in List.Items)
      {
        item.Selected = item.SubItems[1].Text == name;
      }
      Settle();
    }

    /// <summary>Pumps messages until the control's worker threads are done.</summary>
    internal void Settle()
    {
      DateTime end = DateTime.Now.AddSeconds(20);
      do
      {
        Application.DoEvents();
        Thread.Sleep(20);
      }
      while (DateTime.Now < end && (Busy("_loadThread") || Busy("_fillThread") || Busy("_itemThread")));
      Application.DoEvents();
    }

    private bool Busy(string thread)
    {
      Thread t = Get<Thread>(thread);
      return t != null && t.IsAlive;
    }

    /// <summary>Closes the form, which disposes the control.</summary>
    public void Dispose()
    {
      Form.Dispose();
      _timer.Dispose();
    }
  }
}
