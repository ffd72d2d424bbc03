using System.Windows.Forms;

namespace Telrino.WinControls
{
  public class ColumnOrderListView : ListView
  {
    public int[] GetColumnWidths()
    {
      int[] widths = new int[Columns.Count];
      for (int i = 0; i < widths.Length; i++)
      {
        widths[i] = Columns[i].Width;
      }
      return widths;
    }

    /// <summary>Each column's display position, or null when there are no columns.</summary>
    public int[] GetColumnOrders()
    {
      if (Columns.Count == 0)
      {
        return null;
      }
      int[] orders = new int[Columns.Count];
      for (int i = 0; i < orders.Length; i++)
      {
        orders[i] = Columns[i].DisplayIndex;
      }
      return orders;
    }

    public bool ShowInGroups
    {
      get { return ShowGroups; }
      set { ShowGroups = value; }
    }

    /// <summary>Redraws the item at index; -1 (an item never added) is ignored.</summary>
    public void UpdateItem(int index)
    {
      if (index >= 0)
      {
        RedrawItems(index, index, false);
      }
    }
  }
}
