using System;
using System.Data;
using System.Threading;
using Telrino.OnTime.DataLayer;

namespace Telrino.PowerTrack
{
  public partial class PowerTrackControl
  {
    /// <summary>
    /// Runs on the item thread: clears the list, then hands each row of the items table, sorted by
    /// the user's SortString, to AddItemToListView on the UI thread. The row of the selected item
    /// is added as selected again.
    /// </summary>
    private void RefreshListView()
    {
      base.Invoke(new ItemsListViewItemsClearInvoker(itemsListView.Items.Clear));

      DataRow[] rows;
      lock (_items)
      {
        rows = _items.Tables[0].Select("", _currentUser.Settings.AddInSettings.SortString);
      }
      string threadName = Thread.CurrentThread.Name;
      foreach (DataRow dr in rows)
      {
        bool isSelected = (int)dr["ItemId"] == _selectedItemId && (ItemTypes)dr["ItemType"] == _selectedItemType;
        base.Invoke(new AddItemToListViewInvoker(AddItemToListView), dr, isSelected, new string[_gridSettings.ColumnSettings.Count], threadName);
      }
    }
  }
}
