using System.Resources;
using System.Windows.Forms;

namespace Telrino.Common.Utilities
{
  public static class Utils
  {
    /// <summary>Replaces each Text under root (nested controls and toolbar items too) that starts with
    /// prefix by the resource named by the rest of the Text.</summary>
    public static void LocalizeControls(Control root, ResourceManager rm, string prefix)
    {
      foreach (Control c in root.Controls)
      {
        if (c.Text.StartsWith(prefix))
        {
          c.Text = rm.GetString(c.Text.Substring(prefix.Length));
        }
        ToolStrip strip = c as ToolStrip;
        if (strip != null)
        {
          foreach (ToolStripItem item in strip.Items)
          {
            if (item.Text != null && item.Text.StartsWith(prefix))
            {
              item.Text = rm.GetString(item.Text.Substring(prefix.Length));
            }
          }
        }
        LocalizeControls(c, rm, prefix);
      }
    }
  }
}
