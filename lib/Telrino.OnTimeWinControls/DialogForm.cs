using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("PowerTrack.Tests")]

namespace Telrino.OnTimeWinControls
{
  /// <summary>
  /// The base of the dialogs: labelled rows built in code, OK and Cancel below them. OK closes the
  /// dialog only when Save accepts; Fill runs when the dialog loads, after the caller set its
  /// properties.
  /// </summary>
  public class DialogForm : Form
  {
    /// <summary>Shows a message and returns the answer; tests replace it.</summary>
    internal static Func<string, string, MessageBoxButtons, DialogResult> Ask = MessageBox.Show;

    internal const int LabelWidth = 120;
    internal int _y = 12;
    internal DialogResult _okResult = DialogResult.OK;

    internal DialogForm(string title, int width)
    {
      Text = title;
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = MinimizeBox = ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(width, 100);
    }

    internal T Place<T>(string label, T control, int x, int y, int width, int height) where T : Control
    {
      if (label != null)
      {
        Controls.Add(new Label { Text = label, AutoSize = true, Location = new Point(x, y + 3) });
        x += LabelWidth;
        width -= LabelWidth;
      }
      control.SetBounds(x, y, width, height == 0 ? control.Height : height);
      Controls.Add(control);
      return control;
    }

    /// <summary>Adds a full-width row below the last one.</summary>
    internal T Row<T>(string label, T control, int height = 0) where T : Control
    {
      Place(label, control, 12, _y, ClientSize.Width - 24, height);
      _y = control.Bottom + 6;
      return control;
    }

    /// <summary>A button in the bottom line.</summary>
    internal Button AddButton(string text, int x, EventHandler click)
    {
      Button button = new Button { Text = text, Location = new Point(x, _y + 6), Size = new Size(84, 26) };
      button.Click += click;
      Controls.Add(button);
      return button;
    }

    /// <summary>OK (none when okText is null) and Cancel in the bottom line, which ends the dialog.</summary>
    internal void Buttons(string okText, string cancelText, DialogResult cancelResult)
    {
      int x = ClientSize.Width - 192;
      if (okText != null)
      {
        AcceptButton = AddButton(okText, x, (s, e) => Ok());
      }
      Button cancel = AddButton(cancelText, x + 96, null);
      cancel.DialogResult = cancelResult;
      CancelButton = cancel;
      ClientSize = new Size(ClientSize.Width, _y + 44);
    }

    internal void Ok()
    {
      if (Save())
      {
        DialogResult = _okResult;
      }
    }

    internal virtual bool Save()
    {
      return true;
    }

    internal virtual void Fill()
    {
    }

    protected override void OnLoad(EventArgs e)
    {
      Fill();
      base.OnLoad(e);
    }

    /// <summary>Tells the user why the dialog stays open; returns false for Save.</summary>
    internal bool Refuse(string message)
    {
      Ask(message, Text, MessageBoxButtons.OK);
      return false;
    }
  }

  /// <summary>A list entry: shows Text, stands for Value.</summary>
  internal class Choice
  {
    internal object Value;
    internal string Text;

    internal Choice(object value, string text)
    {
      Value = value;
      Text = text;
    }

    public override string ToString()
    {
      return Text;
    }
  }
}
