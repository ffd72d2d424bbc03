/*
 * Builds a small fixed-size About dialog in code, showing the product name, the running assembly's
 * version and one OK button that closes it.
 */
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace Telrino.PowerTrack
{
  /// <summary>
  /// The About box: product name, the assembly's version and an OK button.
  /// </summary>
  public class About : Form
  {
    public About()
    {
      Text = "About PowerTrack";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false;
      MinimizeBox = false;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      ClientSize = new Size(260, 110);

      Label name = new Label();
      name.Text = "PowerTrack";
      name.Font = new Font(Font.FontFamily, 12, FontStyle.Bold);
      name.SetBounds(12, 12, 236, 24);

      Label version = new Label();
      // GetExecutingAssembly is the assembly that holds this class, so the version shown is that
      // assembly's own, not the host's.
      version.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
      version.SetBounds(12, 42, 236, 20);

      Button ok = new Button();
      ok.Text = "OK";
      ok.DialogResult = DialogResult.OK;
      ok.SetBounds(173, 75, 75, 23);

      Controls.AddRange(new Control[] { name, version, ok });
      // Enter and Esc both press OK, whose DialogResult closes the form when it is shown with
      // ShowDialog.
      AcceptButton = ok;
      CancelButton = ok;
    }
  }
}
