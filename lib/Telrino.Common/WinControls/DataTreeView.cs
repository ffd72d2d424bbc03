using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Telrino.WinControls
{
  /// <summary>A TreeView filled from a table of rows linked by a parent field.</summary>
  public class DataTreeView : TreeView
  {
    public DataTable DataTableSource { get; set; }
    public string DataParentField { get; set; }
    public string DataTagField { get; set; }
    public string DataTextField { get; set; }
    public bool ShowRootParent { get; set; }
    public string RootNodeText { get; set; }

    /// <summary>Rebuilds the nodes: the rows whose parent is 0 at the top (under a root node tagged 0
    /// with ShowRootParent), each row's children below it; a node's Tag is the row's int tag.</summary>
    public void RefreshDataTree()
    {
      Nodes.Clear();
      TreeNodeCollection top = Nodes;
      if (ShowRootParent)
      {
        TreeNode root = new TreeNode(RootNodeText);
        root.Tag = 0;
        Nodes.Add(root);
        top = root.Nodes;
      }
      AddChildren(top, 0);
    }

    void AddChildren(TreeNodeCollection nodes, int parentId)
    {
      foreach (DataRow row in DataTableSource.Rows)
      {
        if ((int)row[DataParentField] == parentId)
        {
          TreeNode node = new TreeNode(row[DataTextField].ToString());
          node.Tag = (int)row[DataTagField];
          nodes.Add(node);
          AddChildren(node.Nodes, (int)node.Tag);
        }
      }
    }

    static IEnumerable<TreeNode> All(TreeNodeCollection nodes)
    {
      foreach (TreeNode node in nodes)
      {
        yield return node;
        foreach (TreeNode child in All(node.Nodes))
        {
          yield return child;
        }
      }
    }

    /// <summary>The tags of the collapsed nodes that have children, comma separated.</summary>
    public string GetTreeState()
    {
      return string.Join(",", All(Nodes).Where(n => n.Nodes.Count > 0 && !n.IsExpanded).Select(n => n.Tag));
    }

    /// <summary>Collapses the nodes named by a GetTreeState string.</summary>
    public void SetTreeState(string state)
    {
      string[] collapsed = state.Split(',');
      foreach (TreeNode node in All(Nodes))
      {
        if (node.Nodes.Count > 0 && Array.IndexOf(collapsed, node.Tag.ToString()) >= 0)
        {
          node.Collapse(true);
        }
      }
    }

    public void SelectNodeByTag(int tag)
    {
      TreeNode node = All(Nodes).FirstOrDefault(n => tag.Equals(n.Tag));
      if (node != null)
      {
        SelectedNode = node;
      }
    }
  }
}
