/*
 * Checks two utility classes without a database: a DataTreeView built from a flat table of ids and
 * parent ids, whose collapsed nodes are saved as a state string and restored, and KeyValidator's
 * answers for keys that must not validate.
 */
using System;
using System.Data;
using Telrino.Common.Utilities;
using Telrino.WinControls;
using Xunit;

public class CommonTests
{
  [Fact]
  public void DataTreeViewBuildsTreeAndRestoresCollapsedState()
  {
    DataTable table = new DataTable();
    table.Columns.Add("ProjectId", typeof(int));
    table.Columns.Add("ParentId", typeof(int));
    table.Columns.Add("Name", typeof(string));
    // Child is added before its parent row, so the tree must link rows by ParentId whatever their
    // order in the table.
    table.Rows.Add(2, 1, "Child");
    table.Rows.Add(1, 0, "Parent");
    table.Rows.Add(3, 0, "Other");
    table.Rows.Add(4, 3, "Leaf");
    DataTreeView tree = new DataTreeView();
    tree.DataTableSource = table;
    tree.ShowRootParent = true;
    tree.RootNodeText = "All";
    tree.DataParentField = "ParentId";
    tree.DataTagField = "ProjectId";
    tree.DataTextField = "Name";
    tree.RefreshDataTree();

    // ShowRootParent puts a root node tagged 0 above the rows whose ParentId is 0.
    Assert.Equal(0, tree.Nodes[0].Tag);
    Assert.Equal(2, tree.Nodes[0].Nodes.Count);
    Assert.Equal("Child", tree.Nodes[0].Nodes[0].Nodes[0].Text);
    Assert.Equal(2, tree.Nodes[0].Nodes[0].Nodes[0].Tag);

    tree.ExpandAll();
    tree.Nodes[0].Nodes[0].Collapse();
    // Only Parent is collapsed; Child and Leaf have no children and add nothing, so the state
    // holds just Parent's tag.
    string state = tree.GetTreeState();
    Assert.Equal("1", state);

    tree.RefreshDataTree();
    tree.ExpandAll();
    tree.SetTreeState(state);
    Assert.False(tree.Nodes[0].Nodes[0].IsExpanded);
    Assert.True(tree.Nodes[0].Nodes[1].IsExpanded);
    Assert.True(tree.Nodes[0].IsExpanded);
  }

  // No valid key is ever made: the well-formed key's checksum is arbitrary, so it fits no company.
  [Theory]
  [InlineData("", 0)]
  [InlineData("0301-20991399-0010-0BADF00D", 0)]
  [InlineData("0301-20991231-0010-0BADF00D", 3)]
  public void KeyValidatorRejectsKeysThatDoNotCheckOut(string key, int product)
  {
    // Only the last key yields a product id, none is registered, and all three give 5 as the user
    // limit.
    Assert.Equal((ValidProducts)product, KeyValidator.GetProductId(key));
    Assert.False(KeyValidator.IsProductRegistered(key, "Acme", ValidProducts.PowerTrack, 1));
    Assert.Equal(5, KeyValidator.GetMaxUsers(key, "Acme"));
  }
}
