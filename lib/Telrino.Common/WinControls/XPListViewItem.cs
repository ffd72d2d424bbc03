/*
 * A ListViewItem built from an array of column texts.
 */
using System.Windows.Forms;

namespace Telrino.Common.WinControls
{
  public class XPListViewItem : ListViewItem
  {
    public XPListViewItem(string[] items) : base(items)
    {
    }
  }
}
