/*
 * A Windows Forms user control that lists defects and features from a tracking database, with a
 * project tree or combo, saved filters, a text search and workflow actions. On load it reads
 * settings from a config file beside the assembly, then LoadControl checks the product key,
 * database connection and version, logs the user in and checks the licensed user count.
 * RefreshData loads the DataSets on a background load thread. RefreshControls starts a fill thread
 * that waits for that load, runs UI fills through Invoke, then starts an item thread that merges
 * filtered defects and features into one Items table.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Security.Principal;
using TD.SandBar;
using Telrino.WinControls;
using Telrino.Common.Utilities;
using Telrino.Common.WinControls;
using Telrino.OnTime.DataLayer;
using Telrino.OnTime.Settings;
using Telrino.OnTimeWinControls;
using Telrino.OnTimeConfiguration;
using System.Threading;
using System.Data;
using System.Resources;
using System.Text;
using System.IO;
using System.Reflection;

namespace Telrino.PowerTrack
{
  public partial class PowerTrackControl : System.Windows.Forms.UserControl
  {
    #region Designer Generated Code
    /// <summary>
    /// Shared 16x16 image list: every ImageIndex on buttons and tree nodes points into it, and each
    /// list row uses its ItemType value (0 for defects, 1 for features) as its image index.
    /// </summary>
    private System.Windows.Forms.ImageList imageList;
    /// <summary>
    /// Main toolbar; every click on its items goes through toolBar_ButtonClick, which branches on
    /// which item was clicked.
    /// </summary>
    private TD.SandBar.ToolBar toolBar;
    private TD.SandBar.ButtonItem addDefectButtonItem;
    private TD.SandBar.ButtonItem addFeatureButtonItem;
    private TD.SandBar.ButtonItem editButtonItem;
    private TD.SandBar.ButtonItem deleteButtonItem;
    /// <summary>
    /// Its menu is rebuilt by FillWorkflow on each list selection change, with one entry per
    /// workflow step of the selected item's type.
    /// </summary>
    private TD.SandBar.DropDownMenuItem workflowDropDownMenuItem;
    /// <summary>
    /// Holds the defects and features filter submenus, whose entries FillMenu rebuilds from
    /// _filters.
    /// </summary>
    private TD.SandBar.DropDownMenuItem filtersDropDownMenuItem;
    private TD.SandBar.ButtonItem refreshButtonItem;
    private TD.SandBar.ButtonItem manageDbButtonItem;
    private TD.SandBar.MenuButtonItem defectsFiltersMenuButtonItem;
    private TD.SandBar.MenuButtonItem featuresFiltersMenuButtonItem;
    private TD.SandBar.LabelItem projectLabelItem;
    /// <summary>
    /// The project picker used when the project panel is hidden; RefreshSplitter shows either this
    /// combo or the tree panel, not both.
    /// </summary>
    private TD.SandBar.ComboBoxItem projectsComboBoxItem;
    private TD.SandBar.LabelItem searchLabelItem;
    /// <summary>
    /// Editable search box; Enter, picking a history entry or the search button stores its text as
    /// the user's SearchString and refills the list, and new texts are kept as history entries.
    /// </summary>
    private TD.SandBar.ComboBoxItem searchComboBoxItem;
    private TD.SandBar.LabelItem searchInLabelItem;
    /// <summary>
    /// Its item indexes match the rows of _searchStrings, so SelectedIndex selects the column
    /// expression stored as SearchField.
    /// </summary>
    private TD.SandBar.ComboBoxItem searchFieldComboBoxItem;
    private TD.SandBar.ButtonItem searchButtonItem;
    private TD.SandBar.ButtonItem clearSearchButtonItem;
    private TD.SandBar.ButtonItem manageProjectsButtonItem;
    private System.Windows.Forms.GroupBox projectsGroupBox;
    private System.Windows.Forms.Splitter addinSplitter;
    private System.Windows.Forms.GroupBox itemsGroupBox;
    /// <summary>
    /// Columns come from PrepareGridColumns; each row's Tag holds the auto-increment Id of its
    /// Items row, which the selection handlers use to find the DataRow again.
    /// </summary>
    private Telrino.WinControls.ColumnOrderListView itemsListView;
    private TD.SandBar.ToolBar projectsToolBar;
    private TD.SandBar.ButtonItem addProjectButtonItem;
    private TD.SandBar.ButtonItem editProjectButtonItem;
    private TD.SandBar.ButtonItem deleteProjectButtonItem;
    /// <summary>
    /// Bound to the projects table; node Tags hold ProjectId, and a node added by the add-project
    /// button carries -1 until it is saved.
    /// </summary>
    private Telrino.WinControls.DataTreeView projectsTreeView;
    private TD.SandBar.ButtonItem columnsButtonItem;
    private TD.SandBar.ButtonItem usersButtonItem;
    private TD.SandBar.ButtonItem aboutButtonItem;
    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components;

    #endregion

    #region Private Members

    #region Class Members

    /// <summary>
    /// Strings for this control from its embedded resource table; _rmOnTime supplies column headers
    /// whose HeaderNameIsResource flag is set.
    /// </summary>
    private ResourceManager _rm = null;
    private ResourceManager _rmOnTime = null;
    /// <summary>
    /// Null until LogInUser succeeds and set back to null when the user limit still fails or the
    /// database is changed; RefreshToolbar disables almost everything while it is null, and
    /// SaveSettings writes nothing.
    /// </summary>
    private User    _currentUser = null;
    /// <summary>
    /// Loaded in the Load handler; the same object and _settingsPath are handed to each setup
    /// dialog so they work on the file this control read.
    /// </summary>
    private AppSettings _settings = null;
    private string _settingsPath = "";
    /// <summary>
    /// Working copy of the grid column settings, loaded from the user's ItemGridSettings and read
    /// column by column in AddItemToListView.
    /// </summary>
    private AddInItemGridSettings _gridSettings = null;
    /// <summary>
    /// Pairs of display text and column expression; row 0 is the all-columns marker. Null until
    /// FillSearchFieldCombo runs for a logged-in user, and GetSearchString returns no search while
    /// it is null.
    /// </summary>
    private string[][] _searchStrings = null;
    /// <summary>
    /// Together with _sortColumn this toggles direction: a second click on the same column sorts
    /// descending, any other click sorts ascending.
    /// </summary>
    private bool _sortAscending = true;
    private int _sortColumn = 0;
    /// <summary>
    /// The Items row behind the single selected list entry; cleared by RefreshData because
    /// FillItemsThreaded clears and rebuilds that table.
    /// </summary>
    private DataRow _selectedItem = null;
    private int _selectedItemId = 0;
    private ItemTypes _selectedItemType = ItemTypes.Defect;
    /// <summary>
    /// Set while code itself changes the combo or tree selection, so their change handlers do not
    /// write the selection back or start FillItems again.
    /// </summary>
    private bool _projectsRefreshing = false;
    /// <summary>
    /// Keeps ExpandAll during a tree fill from overwriting the saved tree state through the expand
    /// handler.
    /// </summary>
    private bool _doingInitialTreeExpansion = false;
    /// <summary>
    /// True from the add-project click until the label edit ends; EditProject then inserts rather
    /// than renames, and AfterSelect ignores the unsaved node.
    /// </summary>
    private bool _addingProject = false;
    /// <summary>
    /// Starts true and is cleared only once CheckProductKey passes; RefreshToolbar enables the
    /// database button from it.
    /// </summary>
    private bool _productExpired = true;
    /// <summary>
    /// Worker threads: load runs RefreshDataThreaded, fill runs RefreshControlsThreaded, item runs
    /// FillItemsThreaded. Each start gets a new Guid name, and AddItemToListView compares against
    /// the item thread's name.
    /// </summary>
    private Thread _loadThread = null;
    private Thread _fillThread = null;
    private Thread _itemThread = null;
    /// <summary>
    /// Guards replacement of _itemThread, since FillItems is called from both the UI thread and the
    /// fill thread.
    /// </summary>
    private object _itemThreadLock = new object();
    /// <summary>
    /// Written on the load thread and read by the fill and item threads; _items is built by
    /// CreateItemsDataSet and locked while rows are cleared or added.
    /// </summary>
    private DataSet _projects = null;
    private DataSet _filters = null;
    private DataSet _workflow = null;
    private DataSet _defects = null;
    private DataSet _features = null;
    private DataSet _items = null;
    #endregion

    #region Item Types

    /// <summary>
    /// Values stored in the Items table's ItemType column; the same numbers are used as list image
    /// indexes.
    /// </summary>
    private enum ItemType
    {
      Defect = 0,
      Feature = 1
    }
    #endregion

    #region Data Handler Delegates

    /// <summary>
    /// Delegate types for Control.Invoke, so the fill thread runs methods that touch controls on
    /// the UI thread; AddItemToListViewInvoker carries the caller's thread name.
    /// </summary>
    public delegate void FillProjectsInvoker();
    public delegate void FillFiltersInvoker();
    public delegate void FillSearchInvoker();
    public delegate void ItemsListViewItemsClearInvoker();
    public delegate void FillSearchFieldComboInvoker();
    public delegate void AddItemToListViewInvoker(DataRow dr, bool IsSelected, string[] columns, string threadName);
    public delegate void PrepareGridColumnsInvoker();
    public delegate void RefreshToolbarInvoker();
    public delegate void RefreshSplitterInvoker();
    #endregion

    #endregion

    #region Constructor & Destructor

    /// <summary>
    /// Builds the designer controls, both resource managers and an empty grid settings object;
    /// settings, login and data are left to the Load handler.
    /// </summary>
    public PowerTrackControl()
    {
      InitializeComponent();

      // Set up resource manager
      _rm = new ResourceManager("Telrino.PowerTrack.PowerTrack",Assembly.GetExecutingAssembly());
      _rmOnTime = DataTools.GetResourceManager();

      // Get grid settings;
      _gridSettings = new AddInItemGridSettings();
    }

    /// <summary>
    /// Saves the user's settings first, while the list view and user still exist, then stops worker
    /// threads and disposes DataSets before the designer components.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // Save settings
      SaveSettings();

      // Dispose of members
      MembersDispose();

      if (disposing && components != null)
        {
          components.Dispose();
        }
      base.Dispose(disposing);
    }

    #endregion

    #region Windows Form Designer generated code
    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(PowerTrackControl));
      this.imageList = new System.Windows.Forms.ImageList(this.components);
      this.toolBar = new TD.SandBar.ToolBar();
      this.addDefectButtonItem = new TD.SandBar.ButtonItem();
      this.addFeatureButtonItem = new TD.SandBar.ButtonItem();
      this.editButtonItem = new TD.SandBar.ButtonItem();
      this.deleteButtonItem = new TD.SandBar.ButtonItem();
      this.workflowDropDownMenuItem = new TD.SandBar.DropDownMenuItem();
      this.filtersDropDownMenuItem = new TD.SandBar.DropDownMenuItem();
      this.defectsFiltersMenuButtonItem = new TD.SandBar.MenuButtonItem();
      this.featuresFiltersMenuButtonItem = new TD.SandBar.MenuButtonItem();
      this.refreshButtonItem = new TD.SandBar.ButtonItem();
      this.manageDbButtonItem = new TD.SandBar.ButtonItem();
      this.usersButtonItem = new TD.SandBar.ButtonItem();
      this.columnsButtonItem = new TD.SandBar.ButtonItem();
      this.manageProjectsButtonItem = new TD.SandBar.ButtonItem();
      this.projectLabelItem = new TD.SandBar.LabelItem();
      this.projectsComboBoxItem = new TD.SandBar.ComboBoxItem();
      this.searchLabelItem = new TD.SandBar.LabelItem();
      this.searchComboBoxItem = new TD.SandBar.ComboBoxItem();
      this.searchInLabelItem = new TD.SandBar.LabelItem();
      this.searchFieldComboBoxItem = new TD.SandBar.ComboBoxItem();
      this.searchButtonItem = new TD.SandBar.ButtonItem();
      this.clearSearchButtonItem = new TD.SandBar.ButtonItem();
      this.aboutButtonItem = new TD.SandBar.ButtonItem();
      this.projectsGroupBox = new System.Windows.Forms.GroupBox();
      this.projectsToolBar = new TD.SandBar.ToolBar();
      this.addProjectButtonItem = new TD.SandBar.ButtonItem();
      this.editProjectButtonItem = new TD.SandBar.ButtonItem();
      this.deleteProjectButtonItem = new TD.SandBar.ButtonItem();
      this.projectsTreeView = new Telrino.WinControls.DataTreeView();
      this.addinSplitter = new System.Windows.Forms.Splitter();
      this.itemsGroupBox = new System.Windows.Forms.GroupBox();
      this.itemsListView = new Telrino.WinControls.ColumnOrderListView();
      this.projectsGroupBox.SuspendLayout();
      this.itemsGroupBox.SuspendLayout();
      this.SuspendLayout();
      // 
      // imageList
      // 
      this.imageList.ImageSize = new System.Drawing.Size(16, 16);
      this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
      this.imageList.TransparentColor = System.Drawing.Color.Transparent;
      // 
      // toolBar
      // 
      this.toolBar.Buttons.AddRange(new TD.SandBar.ToolbarItemBase[] {
                                                                       this.addDefectButtonItem,
                                                                       this.addFeatureButtonItem,
                                                                       this.editButtonItem,
                                                                       this.deleteButtonItem,
                                                                       this.workflowDropDownMenuItem,
                                                                       this.filtersDropDownMenuItem,
                                                                       this.refreshButtonItem,
                                                                       this.manageDbButtonItem,
                                                                       this.usersButtonItem,
                                                                       this.columnsButtonItem,
                                                                       this.manageProjectsButtonItem,
                                                                       this.projectLabelItem,
                                                                       this.projectsComboBoxItem,
                                                                       this.searchLabelItem,
                                                                       this.searchComboBoxItem,
                                                                       this.searchInLabelItem,
                                                                       this.searchFieldComboBoxItem,
                                                                       this.searchButtonItem,
                                                                       this.clearSearchButtonItem,
                                                                       this.aboutButtonItem});
      this.toolBar.Dock = System.Windows.Forms.DockStyle.Top;
      this.toolBar.Guid = new System.Guid("bb356296-a029-488b-b981-7817534a0270");
      this.toolBar.ImageList = this.imageList;
      this.toolBar.Location = new System.Drawing.Point(0, 0);
      this.toolBar.Name = "toolBar";
      this.toolBar.Size = new System.Drawing.Size(1076, 27);
      this.toolBar.TabIndex = 7;
      this.toolBar.Text = "";
      this.toolBar.ButtonClick += new TD.SandBar.ToolBar.ButtonClickEventHandler(this.toolBar_ButtonClick);
      // 
      // addDefectButtonItem
      // 
      this.addDefectButtonItem.ImageIndex = 2;
      // 
      // addFeatureButtonItem
      // 
      this.addFeatureButtonItem.ImageIndex = 5;
      // 
      // editButtonItem
      // 
      this.editButtonItem.BeginGroup = true;
      this.editButtonItem.ImageIndex = 12;
      // 
      // deleteButtonItem
      // 
      this.deleteButtonItem.ImageIndex = 13;
      // 
      // workflowDropDownMenuItem
      // 
      this.workflowDropDownMenuItem.BeginGroup = true;
      this.workflowDropDownMenuItem.ImageIndex = 8;
      this.workflowDropDownMenuItem.MenuImageList = this.imageList;
      this.workflowDropDownMenuItem.Text = "";
      // 
      // filtersDropDownMenuItem
      // 
      this.filtersDropDownMenuItem.BeginGroup = true;
      this.filtersDropDownMenuItem.ImageIndex = 11;
      this.filtersDropDownMenuItem.MenuImageList = this.imageList;
      this.filtersDropDownMenuItem.MenuItems.AddRange(new TD.SandBar.MenuButtonItem[] {
                                                                                        this.defectsFiltersMenuButtonItem,
                                                                                        this.featuresFiltersMenuButtonItem});
      this.filtersDropDownMenuItem.Text = "";
      // 
      // defectsFiltersMenuButtonItem
      // 
      this.defectsFiltersMenuButtonItem.Text = "menuButtonItem1";
      // 
      // featuresFiltersMenuButtonItem
      // 
      this.featuresFiltersMenuButtonItem.Text = "menuButtonItem2";
      // 
      // refreshButtonItem
      // 
      this.refreshButtonItem.BeginGroup = true;
      this.refreshButtonItem.ImageIndex = 10;
      // 
      // manageDbButtonItem
      // 
      this.manageDbButtonItem.ImageIndex = 9;
      // 
      // usersButtonItem
      // 
      this.usersButtonItem.ImageIndex = 23;
      // 
      // columnsButtonItem
      // 
      this.columnsButtonItem.ImageIndex = 14;
      // 
      // manageProjectsButtonItem
      // 
      this.manageProjectsButtonItem.BeginGroup = true;
      this.manageProjectsButtonItem.ImageIndex = 17;
      // 
      // projectLabelItem
      // 
      this.projectLabelItem.Text = "res_projectLabel";
      // 
      // projectsComboBoxItem
      // 
      this.projectsComboBoxItem.ControlWidth = 121;
      this.projectsComboBoxItem.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.projectsComboBoxItem.Padding.Left = 1;
      this.projectsComboBoxItem.Padding.Right = 1;
      // 
      // searchLabelItem
      // 
      this.searchLabelItem.BeginGroup = true;
      this.searchLabelItem.Text = "res_searchLabel";
      // 
      // searchComboBoxItem
      // 
      this.searchComboBoxItem.ControlWidth = 121;
      this.searchComboBoxItem.Padding.Left = 1;
      this.searchComboBoxItem.Padding.Right = 1;
      // 
      // searchInLabelItem
      // 
      this.searchInLabelItem.Text = "res_searchInLabel";
      // 
      // searchFieldComboBoxItem
      // 
      this.searchFieldComboBoxItem.ControlWidth = 121;
      this.searchFieldComboBoxItem.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.searchFieldComboBoxItem.Padding.Left = 1;
      this.searchFieldComboBoxItem.Padding.Right = 1;
      // 
      // searchButtonItem
      // 
      this.searchButtonItem.ImageIndex = 15;
      // 
      // clearSearchButtonItem
      // 
      this.clearSearchButtonItem.ImageIndex = 16;
      // 
      // aboutButtonItem
      // 
      this.aboutButtonItem.BeginGroup = true;
      this.aboutButtonItem.ImageIndex = 24;
      // 
      // projectsGroupBox
      // 
      this.projectsGroupBox.Controls.Add(this.projectsToolBar);
      this.projectsGroupBox.Controls.Add(this.projectsTreeView);
      this.projectsGroupBox.Dock = System.Windows.Forms.DockStyle.Left;
      this.projectsGroupBox.Location = new System.Drawing.Point(0, 27);
      this.projectsGroupBox.Name = "projectsGroupBox";
      this.projectsGroupBox.Size = new System.Drawing.Size(200, 229);
      this.projectsGroupBox.TabIndex = 9;
      this.projectsGroupBox.TabStop = false;
      // 
      // projectsToolBar
      // 
      this.projectsToolBar.Buttons.AddRange(new TD.SandBar.ToolbarItemBase[] {
                                                                               this.addProjectButtonItem,
                                                                               this.editProjectButtonItem,
                                                                               this.deleteProjectButtonItem});
      this.projectsToolBar.Dock = System.Windows.Forms.DockStyle.Top;
      this.projectsToolBar.Guid = new System.Guid("58d500d6-c045-491a-8c49-81c123069800");
      this.projectsToolBar.ImageList = this.imageList;
      this.projectsToolBar.Location = new System.Drawing.Point(3, 16);
      this.projectsToolBar.Name = "projectsToolBar";
      this.projectsToolBar.Size = new System.Drawing.Size(194, 26);
      this.projectsToolBar.TabIndex = 1;
      this.projectsToolBar.Text = "";
      this.projectsToolBar.ButtonClick += new TD.SandBar.ToolBar.ButtonClickEventHandler(this.projectsToolBar_ButtonClick);
      // 
      // addProjectButtonItem
      // 
      this.addProjectButtonItem.ImageIndex = 18;
      // 
      // editProjectButtonItem
      // 
      this.editProjectButtonItem.ImageIndex = 19;
      // 
      // deleteProjectButtonItem
      // 
      this.deleteProjectButtonItem.ImageIndex = 20;
      // 
      // projectsTreeView
      // 
      this.projectsTreeView.Anchor = (System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
      this.projectsTreeView.FullRowSelect = true;
      this.projectsTreeView.HideSelection = false;
      this.projectsTreeView.ImageIndex = 22;
      this.projectsTreeView.ImageList = this.imageList;
      this.projectsTreeView.LabelEdit = true;
      this.projectsTreeView.Location = new System.Drawing.Point(3, 44);
      this.projectsTreeView.Name = "projectsTreeView";
      this.projectsTreeView.SelectedImageIndex = 21;
      this.projectsTreeView.Size = new System.Drawing.Size(194, 180);
      this.projectsTreeView.TabIndex = 0;
      this.projectsTreeView.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.projectsTreeView_BeforeLabelEdit);
      this.projectsTreeView.AfterExpand += new System.Windows.Forms.TreeViewEventHandler(this.projectsTreeView_AfterExpand);
      this.projectsTreeView.AfterCollapse += new System.Windows.Forms.TreeViewEventHandler(this.projectsTreeView_AfterCollapse);
      this.projectsTreeView.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.projectsTreeView_AfterSelect);
      this.projectsTreeView.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.projectsTreeView_AfterLabelEdit);
      // 
      // addinSplitter
      // 
      this.addinSplitter.Location = new System.Drawing.Point(200, 27);
      this.addinSplitter.Name = "addinSplitter";
      this.addinSplitter.Size = new System.Drawing.Size(3, 229);
      this.addinSplitter.TabIndex = 10;
      this.addinSplitter.TabStop = false;
      this.addinSplitter.SplitterMoved += new System.Windows.Forms.SplitterEventHandler(this.addinSplitter_SplitterMoved);
      // 
      // itemsGroupBox
      // 
      this.itemsGroupBox.Controls.Add(this.itemsListView);
      this.itemsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
      this.itemsGroupBox.Location = new System.Drawing.Point(203, 27);
      this.itemsGroupBox.Name = "itemsGroupBox";
      this.itemsGroupBox.Size = new System.Drawing.Size(873, 229);
      this.itemsGroupBox.TabIndex = 11;
      this.itemsGroupBox.TabStop = false;
      // 
      // itemsListView
      // 
      this.itemsListView.AllowColumnReorder = true;
      this.itemsListView.Dock = System.Windows.Forms.DockStyle.Fill;
      this.itemsListView.FullRowSelect = true;
      this.itemsListView.GridLines = true;
      this.itemsListView.HideSelection = false;
      this.itemsListView.Location = new System.Drawing.Point(3, 16);
      this.itemsListView.MultiSelect = false;
      this.itemsListView.Name = "itemsListView";
      this.itemsListView.Size = new System.Drawing.Size(867, 210);
      this.itemsListView.SmallImageList = this.imageList;
      this.itemsListView.TabIndex = 0;
      this.itemsListView.View = System.Windows.Forms.View.Details;
      this.itemsListView.DoubleClick += new System.EventHandler(this.itemsListView_DoubleClick);
      this.itemsListView.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this.itemsListView_ColumnClick);
      this.itemsListView.SelectedIndexChanged += new System.EventHandler(this.itemsListView_SelectedIndexChanged);
      // 
      // PowerTrackControl
      // 
      this.Controls.Add(this.itemsGroupBox);
      this.Controls.Add(this.addinSplitter);
      this.Controls.Add(this.projectsGroupBox);
      this.Controls.Add(this.toolBar);
      this.Name = "PowerTrackControl";
      this.Size = new System.Drawing.Size(1076, 256);
      this.Load += new System.EventHandler(this.PowerTrackControl_Load);
      this.projectsGroupBox.ResumeLayout(false);
      this.itemsGroupBox.ResumeLayout(false);
      this.ResumeLayout(false);

    }
    #endregion

    #region Event Handlers

    /// <summary>
    /// Order matters here: localize, set renderers, hook the inner combo events the designer does
    /// not wire, find or create the settings file, show the logged-out state, then run the checks
    /// in LoadControl that may open dialogs.
    /// </summary>
    private void PowerTrackControl_Load(object sender, System.EventArgs e)
    {
      // Localize control
      LocalizeControl();

      // Initialize control
      toolBar.SetActiveRenderer(new TD.SandBar.Office2002Renderer());
      projectsToolBar.SetActiveRenderer(new TD.SandBar.Office2002Renderer());

      // Initialize control event handlers
      projectsComboBoxItem.ComboBox.SelectedIndexChanged += new EventHandler(projectsComboBox_SelectedIndexChanged);
      searchComboBoxItem.ComboBox.SelectedIndexChanged += new EventHandler(searchComboBox_SelectedIndexChanged);
      searchComboBoxItem.ComboBox.KeyDown += new KeyEventHandler(searchComboBox_KeyDown);
      searchFieldComboBoxItem.ComboBox.SelectedIndexChanged += new EventHandler(searchFieldComboBox_SelectedIndexChanged);

      // Resize controls
      searchFieldComboBoxItem.ComboBox.Width = (int)(.75 * searchFieldComboBoxItem.ComboBox.Width);
      searchComboBoxItem.ComboBox.Width = (int)(.8 * searchComboBoxItem.ComboBox.Width);
      projectsComboBoxItem.ComboBox.Width = (int)(1.25 * projectsComboBoxItem.ComboBox.Width);

      // Find Settings file
      _settingsPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\OnTime.config";

      if (File.Exists(_settingsPath))
      {
        _settings = AppSettings.Deserialize(_settingsPath);
      }
      else
      {
        _settingsPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\PowerTrack.config";
        if (File.Exists(_settingsPath))
        {
          _settings = AppSettings.Deserialize(_settingsPath);
        }
        else
        {
          _settings = new AppSettings();
          _settings.Serialize(_settingsPath);
        }
      }

      // Runs with no user, so the toolbar starts disabled; the short sleep lets that fill thread
      // begin before LoadControl shows any dialog.
      RefreshControls();
      System.Threading.Thread.Sleep(50);
      LoadControl();

    }
    #endregion

    #region Object Methods

    /// <summary>
    /// Each check runs only if the ones before it passed, since &amp;&amp; stops at the first
    /// false. On a passing run RefreshControls is called twice; the second call replaces the first
    /// fill thread. The last call always runs, so the toolbar reflects whatever state was reached.
    /// </summary>
    private void LoadControl()
    {
      if (CheckProductKey())
      {
        _productExpired = false;
        if (CheckDatabaseConnection() && CheckDatabaseVersion() && LogInUser())
        {
          if (CheckMaxUsers())
          {
            RefreshData();
            RefreshControls();
          }
          else
          {
            // Over the user limit: the user management dialog lets active users be reduced, then
            // the count is checked again; if still over, the user is cleared and the control stays
            // disabled.
            MessageBox.Show(_rm.GetString("userLimitErrorMessage"), _rm.GetString("userLimitError"));
            ManageUsers();
            if (CheckMaxUsers())
            {
              RefreshData();
              RefreshControls();
            }
            else
            {
              _currentUser = null;
            }
          }
        }
      }
      RefreshControls();
    }

    /// <summary>
    /// The designer gives some texts a res_ prefix that LocalizeControls is passed; the filter
    /// submenus, toolbar labels and all tooltips are then set directly from the resource table.
    /// </summary>
    private void LocalizeControl()
    {
      // Replace ControlText
      Telrino.Common.Utilities.Utils.LocalizeControls(this, _rm, "res_");

      // Replace Manual Text
      defectsFiltersMenuButtonItem.Text = _rm.GetString("defectsFiltersMenu");
      featuresFiltersMenuButtonItem.Text = _rm.GetString("featuresFiltersMenu");
      projectLabelItem.Text = _rm.GetString("projectLabel");
      searchLabelItem.Text = _rm.GetString("searchLabel");
      searchInLabelItem.Text = _rm.GetString("searchInLabel");
      // Set button ToolTips
      addDefectButtonItem.ToolTipText = _rm.GetString("toolTipAddDefect");
      addFeatureButtonItem.ToolTipText = _rm.GetString("toolTipAddFeature");
      editButtonItem.ToolTipText = _rm.GetString("toolTipEditItem");
      deleteButtonItem.ToolTipText = _rm.GetString("toolTipDeleteItem");
      workflowDropDownMenuItem.ToolTipText = _rm.GetString("toolTipWorkflow");
      filtersDropDownMenuItem.ToolTipText = _rm.GetString("toolTipFilter");
      refreshButtonItem.ToolTipText = _rm.GetString("toolTipRefresh");
      manageDbButtonItem.ToolTipText = _rm.GetString("toolTipManageDatabase");
      usersButtonItem.ToolTipText = _rm.GetString("toolTipManageUsers");
      columnsButtonItem.ToolTipText = _rm.GetString("toolTipEditColumns");
      manageProjectsButtonItem.ToolTipText = _rm.GetString("toolTipManageProjects");
      searchButtonItem.ToolTipText = _rm.GetString("toolTipSearch");
      clearSearchButtonItem.ToolTipText = _rm.GetString("toolTipClearSearch");
      aboutButtonItem.ToolTipText = _rm.GetString("toolTipAbout");

      addProjectButtonItem.ToolTipText = _rm.GetString("toolTipAddProject");
      editProjectButtonItem.ToolTipText = _rm.GetString("toolTipEditProject");
      deleteProjectButtonItem.ToolTipText = _rm.GetString("toolTipDeleteProject");
    }

    /// <summary>
    /// Returns false with no settings; if the connection string cannot connect, the connection
    /// dialog decides, and only OK counts as success.
    /// </summary>
    private bool CheckDatabaseConnection()
    {
      if (_settings != null)
      {
        OnTimeDatabase database = new OnTimeDatabase(_settings.ConString);
        if (database.CanConnect())
        {
          return true;
        }
        else
        {
          return ManageDatabase();
        }
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// A version the database cannot report is treated as 1000. Older than this build expects: true
    /// only when the upgrade wizard returns Yes. Newer: true only when the database's minimum
    /// required version for this product is at most this build's version, else a message and false.
    /// Equal: true.
    /// </summary>
    private bool CheckDatabaseVersion()
    {
      if (_settings != null)
      {
        OnTimeDatabase database = new OnTimeDatabase(_settings.ConString);
        int version = 1000;
        try
        {
          version = database.GetDatabaseVersion();
        }
        catch (UnknownDBVersionException)
        {
          version = 1000;
        }

        if (version < OnTimeConstants.CurrentPowerTrackDBVersion)
        {
          UpgradeDbWizard wizard = new UpgradeDbWizard();
          wizard.Database = database;
          if (wizard.ShowDialog() == DialogResult.Yes)
          {
            return true;
          }
        }
        else
          if (version > OnTimeConstants.CurrentPowerTrackDBVersion)
        {
          MinProductVersions minVersions = database.GetMinProductVersions();
          if (minVersions != null && minVersions.MinPowerTrackVersion <= OnTimeConstants.CurrentPowerTrackProductVersion)
          {
            return true;
          }
          else
          {
            MessageBox.Show(_rm.GetString("upgradePowerTrackMessage"), _rm.GetString("upgradePowerTrack"));
          }
        }
        else
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// An empty key counts as unregistered. A key's product id picks the minimum key version; other
    /// ids leave 0. Registered keys supply an expiry date; otherwise the demo date is used, first
    /// set to today plus 30 days and saved on the first run.
    /// </summary>
    private bool CheckProductKey()
    {
      if (_settings != null)
      {
        bool isRegistered = false;
        ValidProducts productId;
        if (_settings.RegistrationInfo.ProductKey != "")
        {
          productId = Telrino.Common.Utilities.KeyValidator.GetProductId(_settings.RegistrationInfo.ProductKey);
          int minKeyVersion = 0;
          switch (productId)
          {
            case ValidProducts.WinOnTime:
              minKeyVersion = OnTimeConstants.CurrentWinKeyVersion;
              break;
            case ValidProducts.WebOnTime:
              minKeyVersion = OnTimeConstants.CurrentWebKeyVersion;
              break;
            case ValidProducts.PowerTrack:
              minKeyVersion = OnTimeConstants.CurrentPowerTrackKeyVersion;
              break;
          }
          isRegistered = Telrino.Common.Utilities.KeyValidator.IsProductRegistered(_settings.RegistrationInfo.ProductKey, _settings.RegistrationInfo.CompanyName, productId, minKeyVersion);
        }
        DateTime expireDate;
        if (isRegistered)
        {
          expireDate = Telrino.Common.Utilities.KeyValidator.GetKeyExpiration(_settings.RegistrationInfo.ProductKey);
        }
        else
        {
          if (_settings.DemoFirstRun)
          {
            _settings.DemoFirstRun = false;
            _settings.DemoExpireDate = DateTime.Today.AddDays(30);
            _settings.Serialize();
          }
          expireDate = _settings.DemoExpireDate;
        }
        // Expired: a message, then the activation dialog's result is the answer. Not expired but
        // within a year: the user may activate and true is returned either way. A demo started
        // today expires in 30 days, under a year away, so the prompt shows on each load.
        if (expireDate < DateTime.Now)
        {
          MessageBox.Show(_rm.GetString("productExpiredErrorMessage"), _rm.GetString("productExpiresError"));
          return ActivateProduct();
        }
        else
        {
          if (expireDate < DateTime.Now.AddYears(1))
          {
            if (MessageBox.Show(string.Format(_rm.GetString("productExpiresErrorMessage"), expireDate.ToShortDateString()), _rm.GetString("productExpiresError"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
              ActivateProduct();
            }
          }
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Compares active users with the key's maximum; equal passes. With a maximum of 5, five active
    /// users pass and six fail. Returns false when there are no settings.
    /// </summary>
    private bool CheckMaxUsers()
    {

      if (_settings != null)
      {
        Users users = new Users();
        if (users.GetActiveUserCount() <= Telrino.Common.Utilities.KeyValidator.GetMaxUsers(_settings.RegistrationInfo.ProductKey, _settings.RegistrationInfo.CompanyName))
        {
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Opens activation for this product with the shared settings and path; only OK counts as
    /// activated.
    /// </summary>
    private bool ActivateProduct()
    {
      ProductActivationForm activation = new ProductActivationForm();
      activation.Settings = _settings;
      activation.SettingsPath = _settingsPath;
      activation.ProductToActivate = ValidProducts.PowerTrack;
      if (activation.ShowDialog() == DialogResult.OK)
      {
        return true;
      }
      else
      {
        return false;
      }
    }

    /// <summary>
    /// Connection dialog with the shared settings; AskToCreateUser is set so it may also set up a
    /// user. Only OK returns true.
    /// </summary>
    private bool ManageDatabase()
    {
      DatabaseConnectionForm connection = new DatabaseConnectionForm();
      connection.Settings = _settings;
      connection.SettingsPath = _settingsPath;
      connection.AskToCreateUser = true;
      connection.WindowTitle = _rm.GetString("powertrackDatabaseSetup");

      if (connection.ShowDialog() == DialogResult.OK)
      {
        return true;
      }
      return false;
    }

    /// <summary>
    /// The dialog result is ignored; callers such as LoadControl re-check the user count afterward.
    /// </summary>
    private void ManageUsers()
    {
      // Manage Users
      ManageUsersForm manageUsers = new ManageUsersForm();
      manageUsers.CurrentUser = _currentUser;
      manageUsers.Settings = _settings;
      manageUsers.SettingsPath = _settingsPath;
      manageUsers.AllowGrouping = false;

      manageUsers.ShowDialog();
}

    /// <summary>
    /// Clears the user first so any failure leaves it null. The lowercased Windows account name is
    /// looked up; that user is accepted only if it allows Windows login and is active, otherwise
    /// the login dialog decides. Any exception shows its message and returns false.
    /// </summary>
    private bool LogInUser()
    {
      _currentUser = null;
      try
      {
        //Get User, this will throw errors if user not active
        Users usersWorker = new Users();
        WindowsIdentity windowsId = WindowsIdentity.GetCurrent();
        User userInfo = usersWorker.GetByWindowsId(windowsId.Name.ToLower());
        if ((userInfo != null) && userInfo.UseWindowsAuth && userInfo.IsActive)
        {
          _currentUser = userInfo;
          // On success the user is stored in AppDomain data and the thread principal's name is set
          // to the user id as text; workflow reassignment later parses that name back to an int.
          AppDomain.CurrentDomain.SetData("CurrentUser", _currentUser);
          Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(userInfo.UserId.ToString()), null);
          return true;
        }
        else
        {
          LoginForm login = new LoginForm();
          login.Settings = _settings;
          login.SettingsPath = _settingsPath;
          login.WindowTitle = _rm.GetString("loginTitle");
          if (login.ShowDialog() == DialogResult.OK)
          {
            _currentUser = login.CurrentUser;
            AppDomain.CurrentDomain.SetData("CurrentUser", _currentUser);
            Thread.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(_currentUser.UserId.ToString()), null);
            return true;
          }
          else
          {
            return false;
          }
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show(ex.Message, _rm.GetString("loginFailed"));
        return false;
      }
    }

    /// <summary>
    /// Writes only for a logged-in user, and captures the list's current column widths and order
    /// into the user's settings before saving them.
    /// </summary>
    private void SaveSettings()
    {
      if (_currentUser != null)
      {
        GetGridSettings();

        Users users = new Users();
        users.UpdateUserSettings(_currentUser);
      }
    }

    /// <summary>
    /// Starts from the user's saved grid settings, overlays the list's current widths and, when the
    /// list reports one, its column order, then stores the result back on the user.
    /// </summary>
    private void GetGridSettings()
    {
      int[] columnOrder = null;

      _gridSettings.SetSettings(_currentUser.Settings.AddInSettings.ItemGridSettings);
      _gridSettings.SetColumnWidths(itemsListView.GetColumnWidths());

      columnOrder = itemsListView.GetColumnOrders();
      if (columnOrder != null)
      {
        _gridSettings.SetColumnOrder(columnOrder);
      }
      _currentUser.Settings.AddInSettings.ItemGridSettings = _gridSettings.GetSettings();
    }

    /// <summary>
    /// Aborts the three worker threads without waiting and disposes each DataSet, setting every
    /// field to null so later loads start from nothing; _items is rebuilt by CreateItemsDataSet.
    /// </summary>
    private void MembersDispose()
    {
      if (_loadThread != null)
      {
        _loadThread.Abort();
        _loadThread = null;
      }
      if (_fillThread != null)
      {

        _fillThread.Abort();
        _fillThread = null;
      }
      if (_itemThread != null)
      {
        _itemThread.Abort();
        _itemThread = null;
      }
      if (_projects != null)
      {
        _projects.Dispose();
        _projects = null;
      }
      if (_filters != null)
      {
        _filters.Dispose();
        _filters = null;
      }

      if (_workflow != null)
      {
        _workflow.Dispose();
        _workflow = null;
      }

      if (_defects != null)
      {
        _defects.Dispose();
        _defects = null;
      }

      if (_features != null)
      {
        _features.Dispose();
        _features = null;
      }

      if (_items != null)
      {
        _items.Dispose();
        _items = null;
      }
    }

    /// <summary>
    /// Selection is cleared because the rows behind it are replaced. An existing load thread is
    /// aborted and joined, so only one load thread writes the DataSets at a time.
    /// </summary>
    private void RefreshData()
    {
      // Need to reset selected item since new data can cause errors
      _selectedItem = null;

      // Abort pre-existing thread if not done.
      if (_loadThread != null)
      {
        _loadThread.Abort();
        _loadThread.Join();
        _loadThread = null;
      }
      // Background threads do not keep the process alive; the Guid name gives each run a distinct
      // name.
      _loadThread = new Thread(new ThreadStart(RefreshDataThreaded));
      _loadThread.Name = Guid.NewGuid().ToString();
      _loadThread.IsBackground = true;
      _loadThread.Start();
    }

    /// <summary>
    /// Runs in this order on the load thread; projects, filters and workflow load only for a
    /// logged-in user, while defects and features load regardless.
    /// </summary>
    private void RefreshDataThreaded()
    {

      LoadProjects(true);
      LoadFilters(true);
      LoadWorkflow(true);
      LoadDefects(true);
      LoadFeatures(true);
    }

    /// <summary>
    /// Reloads when forced or never loaded, disposing the old set first; with no user the field
    /// stays null. Only projects visible under the user's permissions are fetched.
    /// </summary>
    private void LoadProjects(bool force)
    {
      if (_projects == null || force)
      {
        if (_projects != null)
        {
          _projects.Dispose();
          _projects = null;
        }

        if (_currentUser != null)
        {
          Projects projects = new Projects();
          _projects = projects.GetVisibleProjects(_currentUser.Permissions);
        }
      }
    }

    /// <summary>
    /// Same pattern as LoadProjects, fetching the filters stored for the current user id.
    /// </summary>
    private void LoadFilters(bool force)
    {
      if (_filters == null || force)
      {
        if (_filters != null)
        {
          _filters.Dispose();
          _filters = null;
        }

        if (_currentUser != null)
        {
          Filters filters = new Filters();
          _filters = filters.GetByUserId(_currentUser.UserId);
        }
      }
    }

    /// <summary>
    /// Same pattern, fetching every workflow step; FillWorkflow later narrows them by item type.
    /// </summary>
    private void LoadWorkflow(bool force)
    {
      if (_workflow == null || force)
      {
        if (_workflow != null)
        {
          _workflow.Dispose();
          _workflow = null;
        }

        if (_currentUser != null)
        {
          WorkflowSteps wfsteps = new WorkflowSteps();
          _workflow = wfsteps.GetAllDataSet();
        }
      }
    }

    /// <summary>
    /// Unlike the first three loaders this one has no user check.
    /// </summary>
    private void LoadDefects(bool force)
    {
      if (_defects == null || force)
      {
        if (_defects != null)
        {
          _defects.Dispose();
          _defects = null;
        }
        Defects defects = new Defects();
        _defects = defects.GetAllDefectsWithNames();
      }
    }

    private void LoadFeatures(bool force)
    {
      if (_features == null || force)
      {
        if (_features != null)
        {
          _features.Dispose();
          _features = null;
        }
        Features features = new Features();
        _features = features.GetAllFeaturesWithNames();
      }
    }

    /// <summary>
    /// Creates the merged table only when it does not exist and both sources are loaded. Column
    /// names must match those set in FillItemsThreaded and the DataFieldName of each grid column
    /// setting.
    /// </summary>
    private void CreateItemsDataSet()
    {
      if (_items == null && _defects != null && _features != null)
      {

        _items = new DataSet("Items");
        lock (_items)
        {
          _items.Tables.Add("Items");

          _items.Tables[0].Columns.Add("Id", typeof(System.Int32));
          // The auto-increment Id gives each row a key unique within this table, stored as the
          // list item's Tag and used to find the row on selection.
          _items.Tables[0].Columns[0].AutoIncrement = true;
          _items.Tables[0].Columns.Add("ItemId", typeof(System.Int32));
          _items.Tables[0].Columns.Add("ItemType", typeof(System.Int32));
          _items.Tables[0].Columns.Add("Name", typeof(System.String));
          _items.Tables[0].Columns.Add("ProjectId", typeof(System.Int32));
          _items.Tables[0].Columns.Add("ProjectName", typeof(System.String));
          _items.Tables[0].Columns.Add("AssignedToName", typeof(System.String));
          _items.Tables[0].Columns.Add("ReportedByName", typeof(System.String));
          _items.Tables[0].Columns.Add("Status", typeof(System.String));
          _items.Tables[0].Columns.Add("StatusDisplayOrder", typeof(System.Int32));
          _items.Tables[0].Columns.Add("WorkflowStepId", typeof(System.Int32));
          _items.Tables[0].Columns.Add("WorkflowStepName", typeof(System.String));
          _items.Tables[0].Columns.Add("Priority", typeof(System.String));
          _items.Tables[0].Columns.Add("PriorityDisplayOrder", typeof(System.Int32));
          _items.Tables[0].Columns.Add("Severity", typeof(System.String));
          _items.Tables[0].Columns.Add("SeverityDisplayOrder", typeof(System.Int32));
          _items.Tables[0].Columns.Add("PercentComplete", typeof(System.Int32));
          _items.Tables[0].Columns.Add("EstimatedDuration", typeof(System.String));
          _items.Tables[0].Columns.Add("DurationMinutes", typeof(System.Int32));
          _items.Tables[0].Columns.Add("ActualDuration", typeof(System.String));
          _items.Tables[0].Columns.Add("ActualMinutes", typeof(System.Int32));
          _items.Tables[0].Columns.Add("BuildNumber", typeof(System.String));
          _items.Tables[0].Columns.Add("BuildNumberOfFix", typeof(System.String));
          _items.Tables[0].Columns.Add("DateFound", typeof(System.DateTime));
          _items.Tables[0].Columns.Add("DateFixed", typeof(System.DateTime));
          _items.Tables[0].Columns.Add("StartDate", typeof(System.DateTime));
          _items.Tables[0].Columns.Add("DueDate", typeof(System.DateTime));
          _items.Tables[0].Columns.Add("CompletionDate", typeof(System.DateTime));
          _items.Tables[0].Columns.Add("LastModifiedDate", typeof(System.DateTime));
        }
      }
    }

    /// <summary>
    /// Any running fill thread is aborted and polled until dead before a new one starts, so two
    /// fills never run at once.
    /// </summary>
    private void RefreshControls()
    {

      if (_fillThread != null)
      {
        _fillThread.Abort();
        // Abort only raises ThreadAbortException in the target thread. This loop sleeps in 50 ms
        // steps until that thread has ended, and only then starts the replacement.
        while (_fillThread.IsAlive)
        {
          System.Threading.Thread.Sleep(50);
        }
        _fillThread = null;
      }
      _fillThread = new Thread(new ThreadStart(RefreshControlsThreaded));
      _fillThread.Name = Guid.NewGuid().ToString();
      _fillThread.IsBackground = true;
      _fillThread.Start();
    }

    /// <summary>
    /// Waits in 10 ms steps until the load thread is absent, unstarted or stopped, so the fills
    /// read finished DataSets. Each Invoke runs synchronously on the UI thread, in the order shown.
    /// </summary>
    private void RefreshControlsThreaded()
    {
      // ThreadState is a flag set: a running background thread is Background (4), and 4 &
      // (Unstarted 8 | Stopped 16) is 0, so the loop waits; once stopped it is 20, 20 & 24 is 16,
      // and the loop ends.
      while (_loadThread != null && (_loadThread.ThreadState & (ThreadState.Unstarted | ThreadState.Stopped)) == 0)
      {
        Thread.Sleep(10);
      }

      base.Invoke(new FillProjectsInvoker(this.FillProjects));
      base.Invoke(new FillFiltersInvoker(this.FillFilters));
      base.Invoke(new FillSearchInvoker(this.FillSearch));
      base.Invoke(new FillSearchFieldComboInvoker(this.FillSearchFieldCombo));
      base.Invoke(new PrepareGridColumnsInvoker(this.PrepareGridColumns));

      // Called on this thread itself; FillItems only starts the item thread, so it needs no
      // Invoke.
      FillItems();

      base.Invoke(new RefreshSplitterInvoker(this.RefreshSplitter));
      base.Invoke(new RefreshToolbarInvoker(this.RefreshToolbar));
    }


    /// <summary>
    /// Puts the saved search text back in the box and adds it to the history if FindStringExact
    /// reports -1, meaning no exact match; an empty saved text is added the same way.
    /// </summary>
    private void FillSearch()
    {
      if (_currentUser != null)
      {
        //Select Saved Search in Combo Box
        searchComboBoxItem.ComboBox.Text = _currentUser.Settings.AddInSettings.SearchString;
        if (searchComboBoxItem.ComboBox.FindStringExact(searchComboBoxItem.ComboBox.Text) == -1)
        {
          searchComboBoxItem.ComboBox.Items.Add(searchComboBoxItem.ComboBox.Text);
        }
      }
    }

    /// <summary>
    /// Rebuilds the field list on each fill. An empty saved field becomes [ALL]. Setting
    /// SelectedIndex fires searchFieldComboBox_SelectedIndexChanged, which writes the chosen key
    /// back, so an unmatched saved key falls back to index 0 and is stored as [ALL].
    /// </summary>
    private void FillSearchFieldCombo()
    {

      if (_currentUser != null)
      {
        _searchStrings = new string[][] { new string[] { _rm.GetString("searchFieldAll"), "[ALL]" },
                                          new string[] { _rm.GetString("searchFieldId"), "[_Id]" },
                                          new string[] { _rm.GetString("searchFieldName"), "[Name]" },
                                          new string[] { _rm.GetString("searchFieldDescription"), "[Description]" },
                                          new string[] { _rm.GetString("searchFieldNotes"), "[Notes]" },
                                          new string[] { _rm.GetString("searchFieldReproduce"), "[ReplicationProcedures]" },
                                          new string[] { _rm.GetString("searchFieldResolution"), "[Resolution]"} };

        searchFieldComboBoxItem.ComboBox.Items.Clear();
        if (_currentUser.Settings.AddInSettings.SearchField == "")
        {
          _currentUser.Settings.AddInSettings.SearchField = "[ALL]";
        }
        foreach (var fields in _searchStrings)
        {
          searchFieldComboBoxItem.ComboBox.Items.Add(fields[0]);
          if (_currentUser.Settings.AddInSettings.SearchField == fields[1])
          {
            searchFieldComboBoxItem.ComboBox.SelectedIndex = searchFieldComboBoxItem.ComboBox.Items.Count - 1;
          }
        }
        if (searchFieldComboBoxItem.ComboBox.SelectedIndex < 0)
        {
          searchFieldComboBoxItem.ComboBox.SelectedIndex = 0;
        }
      }
    }

    /// <summary>
    /// The guard is held while both project views are filled so their selection handlers neither
    /// write the project id nor start FillItems.
    /// </summary>
    private void FillProjects()
    {
      _projectsRefreshing = true;
      FillProjectsCombo();
      FillProjectsTreeview();
      _projectsRefreshing = false;

      RefreshProjectsToolbar();
    }

    /// <summary>
    /// The first entry has value 0 and stands for all projects; it is selected when the saved id is
    /// 0. If the saved project is not among the visible ones, nothing is selected.
    /// </summary>
    private void FillProjectsCombo()
    {
      //Project List
      projectsComboBoxItem.ComboBox.Items.Clear();
      if (_currentUser != null && _projects != null)
      {
        ComboItem comboItem = new ComboItem();
        comboItem.ItemText = _rm.GetString("allProjects");
        comboItem.ItemValue = 0;
        projectsComboBoxItem.ComboBox.Items.Add(comboItem);

        if (_currentUser.Settings.AddInSettings.SelectedProjectId == 0)
        {
          projectsComboBoxItem.ComboBox.SelectedIndex = 0;
        }

        FillProjectsRecursive(0, _currentUser.Settings.AddInSettings.SelectedProjectId, "  ");
      }
    }

    /// <summary>
    /// Combo entry pairing display text with a project id; ComboBox shows ToString, hence the
    /// override.
    /// </summary>
    private class ComboItem
    {
      public string ItemText;
      public int ItemValue;

      public override string ToString()
      {
        return this.ItemText;
      }
    }

    /// <summary>
    /// Restores the saved panel width, binds the tree to the projects table, expands every node,
    /// then applies the saved expansion state and selects the saved project.
    /// </summary>
    private void FillProjectsTreeview()
    {
      if (_currentUser != null)
      {
        //Size tree to last saved size
        projectsGroupBox.Width = _currentUser.Settings.AddInSettings.ManageProjectsWidth;

        if (_projects != null)
        {

          //Fill Data Tree with projects
          projectsTreeView.DataTableSource = _projects.Tables[0];
          projectsTreeView.BeginUpdate();

          //Set Data Tree Fields
          projectsTreeView.ShowRootParent = true;
          projectsTreeView.RootNodeText = _rm.GetString("allProjects");
          projectsTreeView.DataParentField = "ParentId";
          projectsTreeView.DataTagField = "ProjectId";
          projectsTreeView.DataTextField = "Name";
          projectsTreeView.RefreshDataTree();

          //Open all the nodes in the tree by default.
          _doingInitialTreeExpansion = true;
          projectsTreeView.ExpandAll();
          _doingInitialTreeExpansion = false;

          //Expand the tree to the last saved state
          projectsTreeView.SetTreeState(_currentUser.Settings.AddInSettings.ProjectTreeViewState);

          projectsTreeView.EndUpdate();

          //Select the current project
          projectsTreeView.SelectNodeByTag(_currentUser.Settings.AddInSettings.SelectedProjectId);
        }

      }
    }

    /// <summary>
    /// Depth first: each project is followed at once by its children, two more spaces deep. A
    /// top-level "A" shows as "  A" and its child "B" as "    B". The entry whose id matches
    /// selectedId is selected.
    /// </summary>
    private void FillProjectsRecursive(int parentId, int selectedId, string indent)
    {
      foreach (DataRow dr in _projects.Tables[0].Select("ParentId = " + parentId.ToString()))
      {
        ComboItem comboItem = new ComboItem();
        comboItem.ItemText = indent + dr["Name"].ToString();
        comboItem.ItemValue = (int)dr["ProjectId"];
        projectsComboBoxItem.ComboBox.Items.Add(comboItem);

        if (comboItem.ItemValue == selectedId)
        {
          projectsComboBoxItem.ComboBox.SelectedIndex = projectsComboBoxItem.ComboBox.Items.Count - 1;
        }

        FillProjectsRecursive(comboItem.ItemValue, selectedId, indent + "  ");
      }
    }

    /// <summary>
    /// Runs only when filters were loaded, which LoadFilters does only for a logged-in user, so the
    /// user's settings are available here.
    /// </summary>
    private void FillFilters()
    {
      if (_filters != null)
      {
        //Clear out current filters
        defectsFiltersMenuButtonItem.MenuItems.Clear();
        featuresFiltersMenuButtonItem.MenuItems.Clear();

        FillMenu(defectsFiltersMenuButtonItem, FilterTypes.Defect, _currentUser.Settings.AddInSettings.SelectedDefectsFilterId);
        FillMenu(featuresFiltersMenuButtonItem, FilterTypes.Feature, _currentUser.Settings.AddInSettings.SelectedFeaturesFilterId);
      }
    }

    /// <summary>
    /// Builds one filter submenu: Tag 0 for all items and -1 for no items, then the user's private
    /// filters, then public ones. BeginGroup on the first of each group adds a separator, and the
    /// entry whose Tag equals selectedFilterId is checked.
    /// </summary>
    private void FillMenu(TD.SandBar.MenuButtonItem menu, FilterTypes type, int selectedFilterId)
    {
      //First add the special case values
      TD.SandBar.MenuButtonItem menuItem = new TD.SandBar.MenuButtonItem();
      menuItem.Tag = 0;
      if (type == FilterTypes.Defect)
      {
        menuItem.Text = _rm.GetString("allDefectsMenuItem");
        menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(defectsFiltersMenuItem_MenuClick);
      }
      else
      {
        menuItem.Text = _rm.GetString("allFeaturesMenuItem");
        menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(featuresFiltersMenuItem_MenuClick);
      }
      if (selectedFilterId == 0)
      {
        menuItem.Checked = true;
      }
      menu.MenuItems.Add(menuItem);

      menuItem = new TD.SandBar.MenuButtonItem();
      // The Tag ends up in SelectedDefectsFilterId or SelectedFeaturesFilterId; GetFilterString
      // turns -1 into a condition on id -1, and 0 into no condition.
      menuItem.Tag = -1;
      if (type == FilterTypes.Defect)
      {
        menuItem.Text = _rm.GetString("noDefectsFilterMenuItem");
        menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(defectsFiltersMenuItem_MenuClick);
      }
      else
      {
        menuItem.Text = _rm.GetString("noFeaturesFilterMenuItem");
        menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(featuresFiltersMenuItem_MenuClick);
      }
      if (selectedFilterId == -1)
      {
        menuItem.Checked = true;
      }
      menu.MenuItems.Add(menuItem);

      //Add the private and then the public values
      bool begingroup = true;
      foreach (DataRow dr in _filters.Tables[0].Select("FilterType = " + ((int)type).ToString() + " AND Private = 1"))
      {
        menuItem = new TD.SandBar.MenuButtonItem(dr["Name"].ToString());

        menuItem.Tag = (int)dr["FilterId"];
        if (begingroup)
        {
          menuItem.BeginGroup = true;
          begingroup = false;
        }
        if (type == FilterTypes.Defect)
        {
          menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(defectsFiltersMenuItem_MenuClick);
        }
        else
        {
          menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(featuresFiltersMenuItem_MenuClick);
        }
        if ((int)dr["FilterId"] == selectedFilterId)
        {
          menuItem.Checked = true;
        }
        menu.MenuItems.Add(menuItem);
      }

      begingroup = true;
      foreach (DataRow dr in _filters.Tables[0].Select("FilterType = " + ((int)type).ToString() + " AND Private = 0"))
      {
        menuItem = new TD.SandBar.MenuButtonItem(dr["Name"].ToString());
        menuItem.Tag = (int)dr["FilterId"];
        if (begingroup)
        {
          menuItem.BeginGroup = true;
          begingroup = false;
        }
        if (type == FilterTypes.Defect)
        {
          menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(defectsFiltersMenuItem_MenuClick);
        }
        else
        {
          menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(featuresFiltersMenuItem_MenuClick);
        }
        if ((int)dr["FilterId"] == selectedFilterId)
        {
          menuItem.Checked = true;
        }
        menu.MenuItems.Add(menuItem);
      }
    }

    /// <summary>
    /// Cleared on every call and filled only when an item is selected, with the steps of that
    /// item's type; the item's current step is checked.
    /// </summary>
    private void FillWorkflow()
    {
      workflowDropDownMenuItem.MenuItems.Clear();

      if (_selectedItem != null && _items != null)
      {
        //Fill workflow drop down with allowed items
        DataRow[] drs = null;
        if ((ItemType)_selectedItem["ItemType"] == ItemType.Defect)
        {
          drs = _workflow.Tables[0].Select("WorkflowStepType = " + ((int)WorkflowStepTypes.Defect).ToString(), "");
        }
        else
        {
          drs = _workflow.Tables[0].Select("WorkflowStepType = " + ((int)WorkflowStepTypes.Feature).ToString(), "");
        }

        if (drs != null)
        {
          foreach (DataRow dr in drs)
          {
            TD.SandBar.MenuButtonItem menuItem = new TD.SandBar.MenuButtonItem(dr["Name"].ToString());
            menuItem.Tag = (int)dr["WorkflowStepId"];
            menuItem.Activate += new TD.SandBar.MenuButtonItem.ActivateEventHandler(workflowMenu_MenuClick);
            if ((int)_selectedItem["WorkflowStepId"] == (int)dr["WorkflowStepId"])
            {
              menuItem.Checked = true;
            }
            workflowDropDownMenuItem.MenuItems.Add(menuItem);
          }
        }
      }
    }

    /// <summary>
    /// Aborts and polls a running item thread until dead, then starts a new one. A
    /// ThreadStateException while aborting returns without starting a new thread.
    /// </summary>
    private void FillItems()
    {
      // The fill thread and the UI thread both call this; the lock lets one replace the item thread
      // at a time.
      lock (_itemThreadLock)
      {
        if (_itemThread != null)
        {
          try
          {
            _itemThread.Abort();
            while (_itemThread.IsAlive)
            {
              System.Threading.Thread.Sleep(50);
            }
          }
          catch (ThreadStateException) { return; }
          _itemThread = null;
        }
        _itemThread = new Thread(new ThreadStart(FillItemsThreaded));
        _itemThread.Name = Guid.NewGuid().ToString();
        _itemThread.IsBackground = true;
        _itemThread.Start();
      }
    }

    /// <summary>
    /// Returns at once without a user or both sources. Existing rows are cleared under the table
    /// lock; a NullReferenceException there nulls the field so the table is created anew.
    /// </summary>
    private void FillItemsThreaded()
    {
      if (_currentUser == null || _defects == null || _features == null)
      {
        return;
      }

      string filterString = "";

      if (_items != null)
      {
        try
        {
          lock (_items) { _items.Tables[0].Rows.Clear(); }
        }
        catch (NullReferenceException)
        {
          _items = null;
        }
      }
      if (_items == null)
      {
        CreateItemsDataSet();
      }

      // The filter strings are built and both sources are queried before taking the lock, so the
      // lock is held only while rows are copied.
      filterString = BuildDefectsFilterString();
      DataRow[] defectRows = _defects.Tables[0].Select(filterString, "");
      filterString = BuildFeaturesFilterString();
      DataRow[] featureRows = _features.Tables[0].Select(filterString, "");

      // Copies matching defects then features into one schema; fields a type lacks get neutral
      // values, and dates set to MinValidDate show as blank in AddItemToListView.
      lock (_items)
      {
        foreach (DataRow dr in defectRows)
        {
          DataRow newDataRow = _items.Tables[0].NewRow();
          newDataRow["ItemId"] = dr["DefectId"];
          newDataRow["ItemType"] = (int)PowerTrackControl.ItemType.Defect;
          newDataRow["Name"] = dr["Name"];
          newDataRow["ProjectId"] = dr["ProjectId"];
          newDataRow["ProjectName"] = dr["ProjectName"];
          newDataRow["AssignedToName"] = dr["AssignedToName"];
          newDataRow["ReportedByName"] = dr["ReportedByName"];
          newDataRow["Status"] = dr["Status"];
          newDataRow["StatusDisplayOrder"] = dr["StatusDisplayOrder"];
          newDataRow["WorkflowStepId"] = dr["WorkflowStepId"];
          newDataRow["WorkflowStepName"] = dr["WorkflowStepName"];
          newDataRow["Priority"] = dr["Priority"];
          newDataRow["PriorityDisplayOrder"] = dr["PriorityDisplayOrder"];
          newDataRow["Severity"] = dr["Severity"];
          newDataRow["SeverityDisplayOrder"] = dr["SeverityDisplayOrder"];
          newDataRow["PercentComplete"] = dr["PercentComplete"];
          newDataRow["EstimatedDuration"] = dr["EstimatedDuration"];
          newDataRow["DurationMinutes"] = dr["DurationMinutes"];
          newDataRow["ActualDuration"] = dr["ActualDuration"];
          newDataRow["ActualMinutes"] = dr["ActualMinutes"];
          newDataRow["BuildNumber"] = dr["BuildNumber"];
          newDataRow["BuildNumberOfFix"] = dr["BuildNumberOfFix"];
          newDataRow["DateFound"] = dr["DateFound"];
          newDataRow["DateFixed"] = dr["DateFixed"];
          newDataRow["StartDate"] = OnTimeConstants.MinValidDate;
          newDataRow["DueDate"] = OnTimeConstants.MinValidDate;
          newDataRow["CompletionDate"] = OnTimeConstants.MinValidDate;
          // Both item types take their LastUpdatedDateTime into the shared LastModifiedDate
          // column.
          newDataRow["LastModifiedDate"] = dr["LastUpdatedDateTime"];
          _items.Tables[0].Rows.Add(newDataRow);
        }

        foreach (DataRow dr in featureRows)
        {
          DataRow newDataRow = _items.Tables[0].NewRow();
          newDataRow["ItemId"] = dr["FeatureId"];
          newDataRow["ItemType"] = (int)PowerTrackControl.ItemType.Feature;
          newDataRow["Name"] = dr["Name"];
          newDataRow["ProjectId"] = dr["ProjectId"];
          newDataRow["ProjectName"] = dr["ProjectName"];
          newDataRow["AssignedToName"] = dr["AssignedToName"];
          // Features' requester, planned build and severity map onto the defect-shaped columns;
          // severity is empty with order 0.
          newDataRow["ReportedByName"] = dr["RequestedByName"];
          newDataRow["Status"] = dr["Status"];
          newDataRow["StatusDisplayOrder"] = dr["StatusDisplayOrder"];
          newDataRow["WorkflowStepId"] = dr["WorkflowStepId"];
          newDataRow["WorkflowStepName"] = dr["WorkflowStepName"];
          newDataRow["Priority"] = dr["Priority"];
          newDataRow["Severity"] = "";
          newDataRow["SeverityDisplayOrder"] = 0;
          newDataRow["PriorityDisplayOrder"] = dr["PriorityDisplayOrder"];
          newDataRow["PercentComplete"] = dr["PercentComplete"];
          newDataRow["EstimatedDuration"] = dr["EstimatedDuration"];
          newDataRow["DurationMinutes"] = dr["DurationMinutes"];
          newDataRow["ActualDuration"] = dr["ActualDuration"];
          newDataRow["ActualMinutes"] = dr["ActualMinutes"];
          newDataRow["BuildNumber"] = dr["PlannedBuildNumber"];
          newDataRow["BuildNumberOfFix"] = "";
          newDataRow["DateFound"] = OnTimeConstants.MinValidDate;
          newDataRow["DateFixed"] = OnTimeConstants.MinValidDate;
          newDataRow["StartDate"] = dr["StartDate"];
          newDataRow["DueDate"] = dr["DueDate"];
          newDataRow["CompletionDate"] = dr["CompletionDate"];
          newDataRow["LastModifiedDate"] = dr["LastUpdatedDateTime"];
          _items.Tables[0].Rows.Add(newDataRow);
        }
      }

      // Called once every row is in place and the table lock has been released.
      RefreshListView();

    }

    /// <summary>
    /// Ignores calls carrying any name other than the current item thread's, so rows from a
    /// replaced fill do not reach the list. Fills columns in grid-settings order; DateTime values
    /// that are null or MinValidDate become empty.
    /// </summary>
    private void AddItemToListView(DataRow dr, bool IsSelected, string[] columns, string threadName)
    {
      if (_itemThread == null || threadName != _itemThread.Name)
      {
        return;
      }
      for (int i = 0; i < _gridSettings.ColumnSettings.Count; i++)
      {
        ColumnSetting item = (ColumnSetting)_gridSettings.ColumnSettings[i];
        if (dr.Table.Columns[item.DataFieldName].DataType == typeof(DateTime))
        {
          if (dr[item.DataFieldName] == DBNull.Value || (DateTime)dr[item.DataFieldName] == OnTimeConstants.MinValidDate)
          {
            columns[i] = "";
            continue;
          }
        }

        // A non-empty FormatString goes through string.Format with the field as argument 0;
        // otherwise ToString is used.
        if (item.FormatString.Length > 0)
        {
          columns[i] = string.Format(item.FormatString, dr[item.DataFieldName]);
        }
        else
        {
          columns[i] = dr[item.DataFieldName].ToString();
        }
      }
      XPListViewItem newItem = new XPListViewItem(columns);
      newItem.Tag = dr["Id"];
      newItem.ImageIndex = (int)dr["ItemType"];

      // The item is added only while the control exists and is not disposing; selection and focus
      // are set after the add.
      if (!this.Disposing && this.Created)
      {
        this.itemsListView.Items.Add(newItem);
      }

      if (IsSelected)
      {
        newItem.Selected = true;
        newItem.Focused = true;
      }
      itemsListView.UpdateItem(newItem.Index);
    }

    /// <summary>
    /// Reloads the user's grid settings, sorts them by order, clears rows and columns, then adds
    /// one header per setting in that order. AddItemToListView and the column click handler rely on
    /// this same order.
    /// </summary>
    private void PrepareGridColumns()
    {
      if (_currentUser != null)
      {
        lock (itemsListView)
        {
          _gridSettings.SetSettings(_currentUser.Settings.AddInSettings.ItemGridSettings);

          //Sort The Columns by Order
          _gridSettings.ColumnSettings.Sort();

          //Start updating ListView
          itemsListView.BeginUpdate();
          //Clear All Items and Columns from ListView
          itemsListView.Items.Clear();
          itemsListView.ShowInGroups = false;
          itemsListView.Columns.Clear();

          foreach (ColumnSetting col in _gridSettings.ColumnSettings)
          {
            ColumnHeader newColumn = new ColumnHeader();
            if (col.HeaderNameIsResource)
            {
              newColumn.Text = _rmOnTime.GetString(col.HeaderName);
            }
            else
            {
              newColumn.Text = col.HeaderName;
            }
            if (col.IsVisible)
            {
              // Hidden columns get width 0; visible ones at least 10, so a saved size of 4 shows
              // as 10 and 120 stays 120.
              newColumn.Width = Math.Max(10, col.Size);
            }
            else
            {
              newColumn.Width = 0;
            }

            itemsListView.Columns.Add(newColumn);
          }
          //End updating ListView
        itemsListView.EndUpdate();
      }
      }
    }

    /// <summary>
    /// Shows either the project tree panel with its splitter, or the project label and combo, from
    /// the user's ShowManageProjects; with no user the combo is shown.
    /// </summary>
    private void RefreshSplitter()
    {
      if (_currentUser != null)
      {
        if (_currentUser.Settings.AddInSettings.ShowManageProjects)
        {
          manageProjectsButtonItem.Checked = true;
          projectsGroupBox.Show();
          addinSplitter.Show();
          projectLabelItem.Visible = false;
          projectsComboBoxItem.Visible = false;
        }
        else
        {
          manageProjectsButtonItem.Checked = false;
          projectsGroupBox.Hide();
          addinSplitter.Hide();
          projectLabelItem.Visible = true;
          projectsComboBoxItem.Visible = true;
        }
      }
      else
      {
        projectsGroupBox.Hide();
        addinSplitter.Hide();
        projectLabelItem.Visible = true;
        projectsComboBoxItem.Visible = true;
      }
    }

    /// <summary>
    /// With a user, add buttons follow the selected project's permissions and edit, delete and
    /// workflow follow the selected item's type; without a selected item they are disabled. With no
    /// user almost every item is disabled and the lists are cleared.
    /// </summary>
    private void RefreshToolbar()
    {
      //Database menu is enabled while the product is valid
      manageDbButtonItem.Enabled = !_productExpired;

      if (_currentUser != null)
      {
        //Enable defect and feature add from the logged in user's access if the product is valid
        addDefectButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.AddNewDefects);
        addFeatureButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.AddNewFeatures);
        //Any one can manage users if they can Log Into the DB
        //But disallow users that can't manage them
        usersButtonItem.Enabled = _currentUser.Permissions.HasFeatureAccess(SecuredFeatures.ManageUsers);
        searchButtonItem.Enabled = true;
        clearSearchButtonItem.Enabled = true;
        filtersDropDownMenuItem.Enabled = true;
        refreshButtonItem.Enabled = true;
        manageProjectsButtonItem.Enabled = true;
        projectsComboBoxItem.Enabled = true;
        searchFieldComboBoxItem.Enabled = true;
        searchComboBoxItem.Enabled = true;
        columnsButtonItem.Enabled = true;

        // Disable menus if the selected item is not valid
        if (_selectedItem != null && _items != null)
        {
          if ((ItemType)_selectedItem["ItemType"] == ItemType.Defect)
          {
            editButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.EditDefects);
            deleteButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.DeleteDefects);
            workflowDropDownMenuItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.WorkflowDefects);
          }
          else
          {
            editButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.EditFeatures);
            deleteButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.DeleteFeatures);
            workflowDropDownMenuItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.WorkflowFeatures);
          }
        }
        else
        {
          editButtonItem.Enabled = false;
          deleteButtonItem.Enabled = false;
          workflowDropDownMenuItem.Enabled = false;
        }
      }
      else
      {
        addDefectButtonItem.Enabled = false;
        addFeatureButtonItem.Enabled = false;
        usersButtonItem.Enabled = false;
        filtersDropDownMenuItem.Enabled = false;
        refreshButtonItem.Enabled = false;
        editButtonItem.Enabled = false;
        deleteButtonItem.Enabled = false;
        workflowDropDownMenuItem.Enabled = false;
        searchButtonItem.Enabled = false;
        clearSearchButtonItem.Enabled = false;
        manageProjectsButtonItem.Enabled = false;
        manageProjectsButtonItem.Checked = false;
        projectsComboBoxItem.Enabled = false;
        projectsComboBoxItem.Visible = true;
        projectLabelItem.Visible = true;
        searchFieldComboBoxItem.Enabled = false;
        searchComboBoxItem.Enabled = false;
        columnsButtonItem.Enabled = false;

        projectsComboBoxItem.ComboBox.Items.Clear();
        searchComboBoxItem.ComboBox.Items.Clear();
        itemsListView.Items.Clear();
      }
    }

    /// <summary>
    /// Add follows the selected project's permission; edit and delete also need a selected node and
    /// a project id above 0, so the all-projects entry (id 0) cannot be edited or deleted.
    /// </summary>
    private void RefreshProjectsToolbar()
    {
      if (_currentUser != null)
      {
        addProjectButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.AddNewProjects);
        if (projectsTreeView.SelectedNode != null && _currentUser.Settings.AddInSettings.SelectedProjectId > 0)
        {
          editProjectButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.EditProjects);
          deleteProjectButtonItem.Enabled = _currentUser.Permissions.HasProjectFeatureAccess(_currentUser.Settings.AddInSettings.SelectedProjectId, SecuredProjectFeatures.DeleteProjects);
        }
        else
        {
          editProjectButtonItem.Enabled = false;
          deleteProjectButtonItem.Enabled = false;
        }
      }
      else
      {
        editProjectButtonItem.Enabled = false;
        deleteProjectButtonItem.Enabled = false;
      }
    }

    /// <summary>
    /// Joins up to three parts with AND: project access, the saved filter in parentheses, and the
    /// search. A project part "(([ProjectId] in (1,2)))" and filter -1 give "(([ProjectId] in
    /// (1,2))) AND ( [DefectId] = -1 )". An empty result selects all defects.
    /// </summary>
    private string BuildDefectsFilterString()
    {
      bool hasFirstPortion = false;
      StringBuilder filter = new StringBuilder();

      string filterString = BuildProjectFilter("[ProjectId]", SecuredProjectFeatures.ViewDefects);
      if (filterString != "")
      {
        filter.Append(filterString);
        hasFirstPortion = true;
      }

      filterString = GetFilterString(_currentUser.Settings.AddInSettings.SelectedDefectsFilterId, ItemType.Defect);
      if (filterString != "")
      {
        if (hasFirstPortion)
        {
          filter.Append(" AND ");
        }
        filter.Append("(" + filterString + ")");
        hasFirstPortion = true;
      }

      filterString = GetSearchString(ItemType.Defect);
      if (filterString != "")
      {
        if (hasFirstPortion)
        {
          filter.Append(" AND ");
        }
        filter.Append(filterString);
      }
      return filter.ToString();
    }

    /// <summary>
    /// Same construction as BuildDefectsFilterString, using feature permissions and the selected
    /// features filter.
    /// </summary>
    private string BuildFeaturesFilterString()
    {
      bool hasFirstPortion = false;
      StringBuilder filter = new StringBuilder();

      string filterString = BuildProjectFilter("[ProjectId]", SecuredProjectFeatures.ViewFeatures);
      if (filterString != "")
      {
        filter.Append(filterString);
        hasFirstPortion = true;
      }

      filterString = GetFilterString(_currentUser.Settings.AddInSettings.SelectedFeaturesFilterId, ItemType.Feature);
      if (filterString != "")
      {
        if (hasFirstPortion)
        {
          filter.Append(" AND ");
        }
        filter.Append("(" + filterString + ")");
        hasFirstPortion = true;
      }

      filterString = GetSearchString(ItemType.Feature);
      if (filterString != "")
      {
        if (hasFirstPortion)
        {
          filter.Append(" AND ");
        }
        filter.Append(filterString);
      }
      return filter.ToString();
    }

    /// <summary>
    /// Above 0, the saved filter's SQL text is used when the filter reports itself valid; any error
    /// gives no condition. -1 gives a condition on id -1, so no rows match; 0 gives no condition.
    /// </summary>
    private string GetFilterString(int filterId, ItemType type)
    {
      string filter = "";

      if (filterId > 0)
      {
        try
        {
          Filters fws = new Filters();
          Filter fw = fws.GetByFilterId(filterId);
          if (fw.IsFilterValid())
          {
            filter = fw.GetSqlFilterString();
          }
        }
        catch { }
      }
      else
      {
        if (filterId == -1)
        {
          if (type == ItemType.Defect)
          {
            filter = " [DefectId] = -1 ";
          }
          else
          {
            filter = " [FeatureId] = -1 ";
          }
        }
      }

      return filter;
    }

    /// <summary>
    /// Empty when there is no search text or the field list was never built. Field [ALL] (index 0)
    /// searches rows 1 to the last; any other field searches only its own row. Terms are joined
    /// with or inside one pair of parentheses.
    /// </summary>
    private string GetSearchString(ItemType itemType)
    {
      StringBuilder searchString = new StringBuilder();
      if (_currentUser.Settings.AddInSettings.SearchString != "" && _searchStrings != null)
      {
        string searchField = _currentUser.Settings.AddInSettings.SearchField;
        int fieldIndexFrom;
        int fieldIndexTo;
        // The saved field, not the combo: this runs on the item thread while the fill thread may be
        // refilling the combo.
        int fieldIndex = Array.FindIndex(_searchStrings, field => field[1] == searchField);

        // With seven rows, [ALL] searches indexes 1 to 6: id, name, description, notes, reproduce
        // steps and resolution.
        if (fieldIndex == 0)
        {
          //Search All Columns
          fieldIndexFrom = 1;
          fieldIndexTo = _searchStrings.Length - 1;
        }
        else
        {
          //Search only selected column
          fieldIndexFrom = fieldIndexTo = fieldIndex;
        }


        bool hasFirstPortion = false;
        searchString.Append("(");
        for (int i = fieldIndexFrom; i <= fieldIndexTo; i++)
        {
          searchField = _searchStrings[i][1];
          if (hasFirstPortion)
          {
            searchString.Append(" or ");
          }

          //Add handling of Id's
          if (searchField == "[_Id]")
          {
            try
            {
              // Id is searched only when the text parses as an int; otherwise that term is
              // skipped. "[_Id]" becomes "[DefectId]" or "[FeatureId]", so "42" gives "[DefectId]
              // = 42".
              Convert.ToInt32(_currentUser.Settings.AddInSettings.SearchString);
              if (itemType == ItemType.Defect)
              {
                searchString.Append(searchField.Replace("_", "Defect"));
              }
              else
              {
                searchString.Append(searchField.Replace("_", "Feature"));
              }
              searchString.Append(" = " + _currentUser.Settings.AddInSettings.SearchString);
              hasFirstPortion = true;
            }
            catch { continue; }
          }
          else
          {
            //Check if is a Feature and if the field is not a field
            //that the Feature has, then match no features for this field.
            if (itemType == ItemType.Feature)
            {
              // Features have no reproduce or resolution columns; an or term on id -1 matches
              // nothing and leaves the other terms to decide.
              if (searchField == "[ReplicationProcedures]" || searchField == "[Resolution]")
              {
                searchString.Append(" [FeatureId] = -1 ");
                hasFirstPortion = true;
                continue;
              }
            }
            
            searchString.Append(searchField);
            // The text is passed through PrepareSqlString and wrapped in wildcards: "crash" on
            // [Name] gives "[Name] LIKE '%crash%'".
            searchString.Append(" LIKE '%" + DataTools.PrepareSqlString(_currentUser.Settings.AddInSettings.SearchString) + "%'");
            hasFirstPortion = true;
          }
        }
        searchString.Append(")");
        // If every term was skipped, the bare "()" is removed and no search is applied.
        if (searchString.ToString() == "()")
        {
          searchString.Remove(0, 2);
        }
      }
      return searchString.ToString();
    }

    /// <summary>
    /// Builds an access clause from the user's accessible projects and, when a project is selected,
    /// a clause for projects whose Path contains "|id|". With access "3,5" and projects 3 and 7
    /// matching "|3|": "(([ProjectId] in (3,5)) and ([ProjectId] in (3,7)))".
    /// </summary>
    private string BuildProjectFilter(string projectColumnName, SecuredProjectFeatures securedFeatureId)
    {
      StringBuilder filter = new StringBuilder();
      string andLiteral = "";
      filter.Append("(");

      string CSVList = DataTools.GetCSVFromArray(_currentUser.Permissions.GetAccessibleProjectsByPrivilege(securedFeatureId));
      // When the accessible list is exactly "0", no access clause is added.
      if (CSVList != "0")
      {
        filter.Append("(");
        filter.Append(projectColumnName);
        filter.Append(" in (");
        // An empty or null list becomes -1, so the clause matches no project.
        filter.Append(CSVList != null && CSVList != "" ? CSVList : "-1");
        filter.Append("))");
        andLiteral = " and ";
      }

      if (_currentUser.Settings.AddInSettings.SelectedProjectId > 0)
      {
        DataRow[] children = _projects.Tables[0].Select("Path Like '%|" + _currentUser.Settings.AddInSettings.SelectedProjectId.ToString() + "|%'", "");
        if (children != null && children.Length > 0)
        {
          filter.Append(andLiteral);
          filter.Append("(");
          filter.Append(projectColumnName);
          filter.Append(" in (");
          andLiteral = "";
          foreach (DataRow dr in children)
          {
            filter.Append(andLiteral);
            filter.Append(dr["ProjectId"].ToString());
            andLiteral = ",";
          }
          filter.Append("))");
        }
        else
        {
          // No project's Path matched, so a condition on id -1 makes the result empty.
          filter.Append(andLiteral + "(");
          filter.Append(projectColumnName);
          filter.Append(" = -1)");
        }
      }
      filter.Append(")");
      string retVal = filter.ToString();
      // With no clauses only "()" remains, which becomes an empty string so callers skip it.
      return retVal == "()" ? "" : retVal;
    }

    /// <summary>
    /// Skipped while the views are being filled or the combo is empty. Stores the chosen project id
    /// (0 when none), moves the tree to it under the guard so AfterSelect stays quiet, then updates
    /// the project buttons and refills.
    /// </summary>
    private void projectsComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      if (!_projectsRefreshing && projectsComboBoxItem.ComboBox.Items.Count > 0)
      {
        ComboItem selectedItem = (ComboItem)projectsComboBoxItem.ComboBox.SelectedItem;
        if (selectedItem != null)
        {
          _currentUser.Settings.AddInSettings.SelectedProjectId = selectedItem.ItemValue;
        }
        else
        {
          _currentUser.Settings.AddInSettings.SelectedProjectId = 0;
        }
        _projectsRefreshing = true;
        projectsTreeView.SelectNodeByTag(_currentUser.Settings.AddInSettings.SelectedProjectId);
        _projectsRefreshing = false;
        RefreshProjectsToolbar();

        FillItems();
      }
    }

    /// <summary>
    /// Skipped during fills, while adding a project or on an empty tree. The node Tag becomes the
    /// selected id, and the combo entry with that value is selected under the guard.
    /// </summary>
    private void projectsTreeView_AfterSelect(object sender, TreeViewEventArgs e)
    {
      if (!_projectsRefreshing && !_addingProject && projectsTreeView.Nodes.Count > 0)
      {
        TreeNode selectedNode = projectsTreeView.SelectedNode;
        if (selectedNode != null)
        {
          _currentUser.Settings.AddInSettings.SelectedProjectId = (int)selectedNode.Tag;
        }
        else
        {
          _currentUser.Settings.AddInSettings.SelectedProjectId = 0;
        }
        foreach (ComboItem comboItem in projectsComboBoxItem.ComboBox.Items)
        {
          if (comboItem.ItemValue == _currentUser.Settings.AddInSettings.SelectedProjectId)
          {
            _projectsRefreshing = true;
            projectsComboBoxItem.ComboBox.SelectedItem = comboItem;
            _projectsRefreshing = false;
            break;
          }
        }
        RefreshProjectsToolbar();

        FillItems();
      }
    }

    /// <summary>
    /// Saves the tree state only after a user collapse, not during the fill's ExpandAll.
    /// </summary>
    private void projectsTreeView_AfterCollapse(object sender, TreeViewEventArgs e)
    {
      if (!_doingInitialTreeExpansion && _currentUser != null)
      {
        _currentUser.Settings.AddInSettings.ProjectTreeViewState = projectsTreeView.GetTreeState();
      }
    }

    /// <summary>
    /// Same as the collapse handler, for expansions.
    /// </summary>
    private void projectsTreeView_AfterExpand(object sender, TreeViewEventArgs e)
    {
      if (!_doingInitialTreeExpansion && _currentUser != null)
      {
        _currentUser.Settings.AddInSettings.ProjectTreeViewState = projectsTreeView.GetTreeState();
      }
    }

    /// <summary>
    /// Unchecks every entry in the defects submenu and checks the clicked one, then stores its Tag
    /// as the selected defects filter and refills the list.
    /// </summary>
    private void defectsFiltersMenuItem_MenuClick(object sender, System.EventArgs e)
    {
      TD.SandBar.MenuButtonItem menuItem = (TD.SandBar.MenuButtonItem)sender;
      if (menuItem != null)
      {
        foreach (TD.SandBar.MenuButtonItem menuButtonItem in defectsFiltersMenuButtonItem.MenuItems)
        {
          menuButtonItem.Checked = false;
        }
        menuItem.Checked = true;

        _currentUser.Settings.AddInSettings.SelectedDefectsFilterId = (int)menuItem.Tag;

        FillItems();
      }
    }

    /// <summary>
    /// Same as the defects handler, for the features submenu and setting.
    /// </summary>
    private void featuresFiltersMenuItem_MenuClick(object sender, System.EventArgs e)
    {
      TD.SandBar.MenuButtonItem menuItem = (TD.SandBar.MenuButtonItem)sender;
      if (menuItem != null)
      {
        foreach (TD.SandBar.MenuButtonItem menuButtonItem in featuresFiltersMenuButtonItem.MenuItems)
        {
          menuButtonItem.Checked = false;
        }
        menuItem.Checked = true;

        _currentUser.Settings.AddInSettings.SelectedFeaturesFilterId = (int)menuItem.Tag;

        FillItems();
      }
    }

    /// <summary>
    /// Only stores the field key; the list is not refilled until the next search.
    /// </summary>
    private void searchFieldComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      if (searchFieldComboBoxItem.ComboBox.SelectedIndex >= 0 && _searchStrings != null)
      {
        _currentUser.Settings.AddInSettings.SearchField = _searchStrings[searchFieldComboBoxItem.ComboBox.SelectedIndex][1];
      }
    }

    /// <summary>
    /// Picking a history entry stores its text and refills the list at once.
    /// </summary>
    private void searchComboBox_SelectedIndexChanged(object sender, EventArgs e)
    {
      _currentUser.Settings.AddInSettings.SearchString = searchComboBoxItem.ComboBox.Text;
      FillItems();
    }

    /// <summary>
    /// Enter stores the text, keeps it in the history and refills.
    /// </summary>
    private void searchComboBox_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyCode == Keys.Enter)
      {
        _currentUser.Settings.AddInSettings.SearchString = searchComboBoxItem.ComboBox.Text;
        if (searchComboBoxItem.ComboBox.FindStringExact(searchComboBoxItem.ComboBox.Text) == -1)
        {
          searchComboBoxItem.ComboBox.Items.Add(searchComboBoxItem.ComboBox.Text);
        }
        FillItems();
      }
    }

    /// <summary>
    /// Returning true marks Enter as handled, so pressing it in the search box goes no further up
    /// the dialog-key chain.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
      if (keyData == Keys.Enter)
      {
        return true;
      }
      else
      {
        return base.ProcessDialogKey(keyData);
      }
    }

    /// <summary>
    /// Adding: creates an active project under the selected project, starting now with no due date,
    /// then gives the node the new ProjectId. Renaming: loads the project by the node's Tag and
    /// saves the new name. Either way projects reload on this thread and only the combo is
    /// refilled.
    /// </summary>
    private void EditProject(string newName)
    {
      if (projectsTreeView.SelectedNode != null && newName != null)
      {
        // save project changes database and refresh views
        Projects projects = new Projects();
        if (_addingProject)
        {
          _addingProject = false;
          Telrino.OnTime.DataLayer.Project project = new Project();
          project.Name = newName;
          project.IsActive = true;
          project.ParentId = _currentUser.Settings.AddInSettings.SelectedProjectId;
          project.StartDate = DateTime.Now;
          project.DueDate = OnTimeConstants.MinValidDate;
          project.Description = "";
          projects.AddProject(project);
          _currentUser.Settings.AddInSettings.SelectedProjectId = project.ProjectId;
          projectsTreeView.SelectedNode.Tag = project.ProjectId;

          LoadProjects(true);
          FillProjectsCombo();
        }
        else
        {
          Project project = projects.GetByProjectId((int)projectsTreeView.SelectedNode.Tag);
          if (project != null)
          {
            project.Name = newName;
            projects.UpdateProject(project);

            LoadProjects(true);
            FillProjectsCombo();
          }
        }
      }
    }

    /// <summary>
    /// Needs a node with id above 0, a user and delete permission; a node with children is refused.
    /// After confirmation the parent becomes the selected project before the delete, then
    /// everything reloads.
    /// </summary>
    private void DeleteProject()
    {
      if (projectsTreeView.SelectedNode != null &&
        (int)projectsTreeView.SelectedNode.Tag > 0 &&
        _currentUser != null && _currentUser.Permissions.HasProjectFeatureAccess((int)projectsTreeView.SelectedNode.Tag, SecuredProjectFeatures.DeleteProjects))
      {
        TreeNode project = projectsTreeView.SelectedNode;
        if (project.Nodes.Count > 0)
        {
          MessageBox.Show(_rm.GetString("mustDeleteSubprojects"), _rm.GetString("projectNotEmpty"));
        }
        else
        {
          if (MessageBox.Show(string.Format(_rm.GetString("confirmDeleteProjectMessage"), project.Text), _rm.GetString("confirmDelete"), MessageBoxButtons.YesNo) == DialogResult.Yes)
          {
            Projects projects = new Projects();
            Project projToDelete = projects.GetByProjectId((int)project.Tag);
            if (projToDelete != null)
            {
              _currentUser.Settings.AddInSettings.SelectedProjectId = projToDelete.ParentId;
              projects.Delete(projToDelete.ProjectId);
            }
            RefreshData();
            RefreshControls();
          }
        }
      }
    }

    /// <summary>
    /// A null Label means the edit ended without a new text; when adding, the default name is saved
    /// so the placeholder node still gets a record.
    /// </summary>
    private void projectsTreeView_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
    {
      if (e != null)
      {
        if (e.Label != null)
        {
          EditProject(e.Label);
        }
        else
        {
          if (_addingProject)
          {
            EditProject(_rm.GetString("newProject"));
          }
        }
      }
      RefreshProjectsToolbar();
    }

    /// <summary>
    /// Cancels editing when the edit button is disabled; the add path enables that button first so
    /// the new node can be named.
    /// </summary>
    private void projectsTreeView_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
    {
      if (!editProjectButtonItem.Enabled && projectsTreeView.SelectedNode != null)
      {
        e.CancelEdit = true;
      }
    }

    /// <summary>
    /// Add inserts a placeholder node under the selected node, or under the first root node,
    /// selects it and starts label editing; add stays disabled until that edit is handled.
    /// </summary>
    private void projectsToolBar_ButtonClick(object sender, TD.SandBar.ToolBarItemEventArgs e)
    {
      if (e.Item == addProjectButtonItem)
      {
        _addingProject = true;
        TreeNode newUnsavedNode = new TreeNode();
        newUnsavedNode.Tag = -1;  // flag as not having an id yet
        newUnsavedNode.Text = _rm.GetString("newProject");

        if (projectsTreeView.SelectedNode != null)
        {
          projectsTreeView.SelectedNode.Nodes.Add(newUnsavedNode);
        }
        else if (projectsTreeView.Nodes.Count > 0)
        {
          projectsTreeView.Nodes[0].Nodes.Add(newUnsavedNode);
        }

        projectsTreeView.SelectedNode = newUnsavedNode;
        editProjectButtonItem.Enabled = true;
        addProjectButtonItem.Enabled = false;
        newUnsavedNode.BeginEdit();
      }
      else if (e.Item == editProjectButtonItem)
      {
        if (projectsTreeView.SelectedNode != null)
        {
          projectsTreeView.SelectedNode.BeginEdit();
        }
      }
      else if (e.Item == deleteProjectButtonItem)
      {
        if (projectsTreeView.SelectedNode != null)
        {
          DeleteProject();
        }
      }
    }

    /// <summary>
    /// Only a single selection is looked up, by the Id in the row's Tag; anything else clears the
    /// selection. Toolbar and workflow menu are then refreshed to match.
    /// </summary>
    private void itemsListView_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      if (itemsListView.SelectedItems.Count == 1)
      {
        string id = itemsListView.SelectedItems[0].Tag.ToString();
        DataRow[] dr = _items.Tables[0].Select("Id = " + id);

        if (dr != null && dr.Length > 0)
        {
          _selectedItem = dr[0];
          _selectedItemId = (int)_selectedItem["ItemId"];
          _selectedItemType = (ItemTypes)_selectedItem["ItemType"];
        }
        else
        {
          _selectedItem = null;
          _selectedItemId = 0;
        }
      }
      else
      {
        _selectedItem = null;
        _selectedItemId = 0;
      }
      RefreshToolbar();
      FillWorkflow();
    }

    /// <summary>
    /// Same lookup as the selection handler, then opens the item for editing.
    /// </summary>
    private void itemsListView_DoubleClick(object sender, System.EventArgs e)
    {
      if (itemsListView.SelectedItems.Count == 1)
      {
        string id = itemsListView.SelectedItems[0].Tag.ToString();
        DataRow[] dr = _items.Tables[0].Select("Id = " + id);

        if (dr != null && dr.Length > 0)
        {
          _selectedItem = dr[0];
          _selectedItemId = (int)_selectedItem["ItemId"];
          _selectedItemType = (ItemTypes)_selectedItem["ItemType"];
          EditItem();
        }
        else
        {
          _selectedItem = null;
          _selectedItemId = 0;
        }
      }
    }

    /// <summary>
    /// Builds SortString from the clicked column's DataSortName. Clicking column 2 gives "[X]"
    /// ascending, again gives "[X] DESC", a third time ascending. e.Column indexes the settings in
    /// the order PrepareGridColumns added the headers.
    /// </summary>
    private void itemsListView_ColumnClick(object sender, ColumnClickEventArgs e)
    {

      if (_currentUser != null)
      {
        _currentUser.Settings.AddInSettings.SortString = "[" + ((ColumnSetting)_gridSettings.ColumnSettings[e.Column]).DataSortName + "]";

        if (e.Column == _sortColumn && _sortAscending)
        {
          _currentUser.Settings.AddInSettings.SortString += " DESC";
          _sortAscending = false;
        }
        else
        {
          _sortAscending = true;
        }
        _sortColumn = e.Column;
        FillItems();
      }
    }

    /// <summary>
    /// Loads the chosen step by the menu Tag and acts only when it differs from the item's current
    /// step.
    /// </summary>
    private void workflowMenu_MenuClick(object sender, System.EventArgs e)
    {
      TD.SandBar.MenuButtonItem menuItem = (TD.SandBar.MenuButtonItem)sender;
      if (menuItem != null && _selectedItem != null && _items != null)
      {
        Telrino.OnTime.DataLayer.WorkflowStep wfStep = null;
        WorkflowSteps wfsWorker = new WorkflowSteps();
        wfStep = wfsWorker.GetByWorkflowStepId((int)menuItem.Tag);
        if (wfStep != null)
        {
          if ((int)_selectedItem["WorkflowStepId"] != wfStep.WorkflowStepId)
          {
            if ((ItemType)_selectedItem["ItemType"] == ItemType.Defect)
            {
              PerformDefectWorkflowActions((int)_selectedItem["ItemId"], wfStep);
            }
            else
            {
              PerformFeatureWorkflowActions((int)_selectedItem["ItemId"], wfStep);
            }
          }
        }
      }
    }

    /// <summary>
    /// Permission is checked with project id -1; the dialog opens on the selected project, and OK
    /// triggers a full reload.
    /// </summary>
    private void AddDefect()
    {
      if (_currentUser.Permissions.HasProjectFeatureAccess(-1, SecuredProjectFeatures.AddNewDefects))
      {
        AddEditDefectForm addEditDefect = new AddEditDefectForm();
        addEditDefect.CurrentUser = _currentUser;
        addEditDefect.DefaultProjectId = _currentUser.Settings.AddInSettings.SelectedProjectId;
        if (addEditDefect.ShowDialog() == DialogResult.OK)
        {
          RefreshData();
          RefreshControls();
        }
      }
      else
      {
        MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
      }
    }

    /// <summary>
    /// Same as AddDefect, for features.
    /// </summary>
    private void AddFeature()
    {
      if (_currentUser.Permissions.HasProjectFeatureAccess(-1, SecuredProjectFeatures.AddNewFeatures))
      {
        AddEditFeatureForm addEditFeature = new AddEditFeatureForm();
        addEditFeature.CurrentUser = _currentUser;
        addEditFeature.DefaultProjectId = _currentUser.Settings.AddInSettings.SelectedProjectId;
        if (addEditFeature.ShowDialog() == DialogResult.OK)
        {
          RefreshData();
          RefreshControls();
        }
      }
      else
      {
        MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
      }
    }

    /// <summary>
    /// Checks edit permission against the item's own project, then opens the matching form; OK
    /// triggers a full reload.
    /// </summary>
    private void EditItem()
    {
      if (_selectedItem != null)
      {
        if ((ItemType)_selectedItem["ItemType"] == ItemType.Defect)
        {
          if (_currentUser.Permissions.HasProjectFeatureAccess((int)_selectedItem["ProjectId"], SecuredProjectFeatures.EditDefects))
          {
            AddEditDefectForm addEditDefect = new AddEditDefectForm((int)_selectedItem["ItemId"]);
            addEditDefect.CurrentUser = _currentUser;
            if (addEditDefect.ShowDialog() == DialogResult.OK)
            {
              RefreshData();
              RefreshControls();
            }
          }
          else
          {
            MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
          }
        }
        else
        {
          if (_currentUser.Permissions.HasProjectFeatureAccess((int)_selectedItem["ProjectId"], SecuredProjectFeatures.EditFeatures))
          {
            AddEditFeatureForm addEditFeature = new AddEditFeatureForm((int)_selectedItem["ItemId"]);
            addEditFeature.CurrentUser = _currentUser;
            if (addEditFeature.ShowDialog() == DialogResult.OK)
            {
              RefreshData();
              RefreshControls();
            }
          }
          else
          {
            MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
          }
        }
      }
    }

    /// <summary>
    /// Checks delete permission against the item's project and asks for confirmation showing the
    /// item id before deleting and reloading.
    /// </summary>
    private void DeleteItem()
    {
      if (_selectedItem != null)
      {
        if ((ItemType)_selectedItem["ItemType"] == ItemType.Defect)
        {
          if (_currentUser.Permissions.HasProjectFeatureAccess((int)_selectedItem["ProjectId"], SecuredProjectFeatures.DeleteDefects))
          {
            if (MessageBox.Show(string.Format(_rm.GetString("confirmDeleteMessage"), _selectedItem["ItemId"].ToString()), _rm.GetString("confirmDelete"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
              Defects defects = new Defects();
              defects.Delete((int)_selectedItem["ItemId"]);
              RefreshData();
              RefreshControls();
            }
          }
          else
          {
            MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
          }
        }
        else
        {
          if (_currentUser.Permissions.HasProjectFeatureAccess((int)_selectedItem["ProjectId"], SecuredProjectFeatures.DeleteFeatures))
          {
            if (MessageBox.Show(string.Format(_rm.GetString("confirmDeleteMessage"), _selectedItem["ItemId"].ToString()), _rm.GetString("confirmDelete"), MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
              Features features = new Features();
              features.Delete((int)_selectedItem["ItemId"]);
              RefreshData();
              RefreshControls();
            }
          }
          else
          {
            MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
          }
        }
      }
    }

    /// <summary>
    /// An Entire force edit opens the full edit form with the step id. Otherwise an optional
    /// single-field dialog runs first, and cancelling it abandons the whole step change; then step,
    /// status, percent, fix date and assignee are applied and saved.
    /// </summary>
    private void PerformDefectWorkflowActions(int defectId, Telrino.OnTime.DataLayer.WorkflowStep wfStep)
    {
      Telrino.OnTime.DataLayer.Defects defects = new Telrino.OnTime.DataLayer.Defects();
      Telrino.OnTime.DataLayer.Defect defect = defects.GetByDefectId(defectId);
      if (defect != null)
      {
        if (wfStep.ForceEdit && wfStep.EditType == ForceEditTypes.Entire)
        {
          if (_currentUser.Permissions.HasProjectFeatureAccess((int)_selectedItem["ProjectId"], SecuredProjectFeatures.EditDefects))
          {
            AddEditDefectForm editDefect = new AddEditDefectForm(defect.DefectId, wfStep.WorkflowStepId);
            editDefect.CurrentUser = _currentUser;
            if (editDefect.ShowDialog() == DialogResult.OK)
            {
              RefreshData();
              RefreshControls();
            }
          }
          else
          {
            MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
          }

        }
        else
        {
          if (wfStep.ForceEdit)
          {
            SingleInputRTFForm singleRTFEdit = new SingleInputRTFForm();
            singleRTFEdit.CurrentUser = _currentUser;
            switch (wfStep.EditType)
            {
              case ForceEditTypes.Description:
                singleRTFEdit.Title = _rm.GetString("defectDescription");
                singleRTFEdit.HeaderLabel = string.Format(_rm.GetString("editDefectDescription"), defect.DefectId);
                singleRTFEdit.DefaultRtf = defect.Description;
                if (singleRTFEdit.ShowDialog() == DialogResult.OK)
                {
                defect.Description = singleRTFEdit.ReturnValue;
                }
                else
                {
                return;
                }
                break;
              case ForceEditTypes.Notes:
                  singleRTFEdit.Title = _rm.GetString("defectNotes");
                  singleRTFEdit.HeaderLabel = string.Format(_rm.GetString("editDefectNotes"), defect.DefectId);
                  singleRTFEdit.DefaultRtf = defect.Notes;
                  if (singleRTFEdit.ShowDialog() == DialogResult.OK)
                {
                  defect.Notes = singleRTFEdit.ReturnValue;
                }
                else
                {
                  return;
                }
                break;
              case ForceEditTypes.ReproduceSteps:
                singleRTFEdit.Title = _rm.GetString("defectReproduceSteps");
                singleRTFEdit.HeaderLabel = string.Format(_rm.GetString("editDefectReproducesteps"), defect.DefectId);
                singleRTFEdit.DefaultRtf = defect.ReplicationProcedures;
                if (singleRTFEdit.ShowDialog() == DialogResult.OK)
                {
                  defect.ReplicationProcedures = singleRTFEdit.ReturnValue;
                }
                else
                {
                  return;
                }
                break;
              case ForceEditTypes.Resolution:
                singleRTFEdit.Title = _rm.GetString("defectResolution");
                singleRTFEdit.HeaderLabel = string.Format(_rm.GetString("editDefectResolution"), defect.DefectId);
                singleRTFEdit.DefaultRtf = defect.Resolution;
                if (singleRTFEdit.ShowDialog() == DialogResult.OK)
                {
                  defect.Resolution = singleRTFEdit.ReturnValue;
                }
                else
                {
                  return;
                }
                break;
            }
          }

          //Update Workflow Step
          defect.WorkflowStepId = wfStep.WorkflowStepId;
          //Update Status
          if (wfStep.SetStatus)
          {
            defect.StatusTypeId = wfStep.StatusTypeId;
          }
          //Update Percent Complete Step
          if (wfStep.SetPercentComplete)
          {
            // Percent is stored as a byte; the step's value is cast directly.
            defect.PercentComplete = (byte)wfStep.PercentComplete;
          }
          // Update Completion Date
          if (wfStep.SetCompletionDate)
          {
            switch (wfStep.CompletionDate)
            {
              case CompletionDateTypes.Clear:
                defect.DateFixed = OnTimeConstants.MinValidDate;
                break;
              case CompletionDateTypes.Set:
                defect.DateFixed = DateTime.Now;
                break;
            }
          }
          // Update Assigned to
          if (wfStep.ReassignItem)
          {
            if (wfStep.ReassignUserId == -1)
            {
              //Assign Item to current user id
              defect.AssignedToId = int.Parse(Thread.CurrentPrincipal.Identity.Name);
            }
            else
            {
              defect.AssignedToId = wfStep.ReassignUserId;
            }
          }
          //Update Defect
          try
          {
            // RecordNotUpdatedException shows a record-changed message, and no reload runs.
            defects.UpdateDefect(defect, AuditSources.AddIn, false);
            RefreshData();
            RefreshControls();
          }
          catch (RecordNotUpdatedException)
          {
            MessageBox.Show(_rm.GetString("recordChangedMessage"), _rm.GetString("recordChanged"));
          }
        }
      }
    }

    /// <summary>
    /// Same flow as the defect version, but only description and notes can be forced, and
    /// CompletionDate is the date that is set or cleared.
    /// </summary>
    private void PerformFeatureWorkflowActions(int featureId, Telrino.OnTime.DataLayer.WorkflowStep wfStep)
    {
      Telrino.OnTime.DataLayer.Features features = new Telrino.OnTime.DataLayer.Features();
      Telrino.OnTime.DataLayer.Feature feature = features.GetByFeatureId(featureId);
      if (feature != null)
      {
        if (wfStep.ForceEdit && wfStep.EditType == ForceEditTypes.Entire)
        {
          if (_currentUser.Permissions.HasProjectFeatureAccess((int)_selectedItem["ProjectId"], SecuredProjectFeatures.EditFeatures))
          {
            AddEditFeatureForm editFeature = new AddEditFeatureForm(feature.FeatureId, wfStep.WorkflowStepId);
            editFeature.CurrentUser = _currentUser;
            if (editFeature.ShowDialog() == DialogResult.OK)
            {
              RefreshData();
              RefreshControls();
            }
          }
          else
          {
            MessageBox.Show(_rm.GetString("permissionDeniedMessage"), _rm.GetString("permissionDenied"));
          }
        }
        else
        {
          if (wfStep.ForceEdit)
          {
            SingleInputRTFForm singleRTFEdit = new SingleInputRTFForm();
            singleRTFEdit.CurrentUser = _currentUser;
            switch (wfStep.EditType)
            {
              case ForceEditTypes.Description:
                singleRTFEdit.Title = _rm.GetString("featureDescription");
                singleRTFEdit.HeaderLabel = string.Format(_rm.GetString("editFeatureDescription"), feature.FeatureId);
                singleRTFEdit.DefaultRtf = feature.Description;
                if (singleRTFEdit.ShowDialog() == DialogResult.OK)
                {
                feature.Description = singleRTFEdit.ReturnValue;
                }
                else
                {
                return;
                }
                break;
              case ForceEditTypes.Notes:
                singleRTFEdit.Title = _rm.GetString("featureNotes");
                singleRTFEdit.HeaderLabel = string.Format(_rm.GetString("editFeatureNotes"), feature.FeatureId);
                singleRTFEdit.DefaultRtf = feature.Notes;
                if (singleRTFEdit.ShowDialog() == DialogResult.OK)
                {
                  feature.Notes = singleRTFEdit.ReturnValue;
                }
                else
                {
                  return;
                }
                break;
            }
          }

          //Update Workflow Step
          feature.WorkflowStepId = wfStep.WorkflowStepId;
          //Update Status
          if (wfStep.SetStatus)
          {
            feature.StatusTypeId = wfStep.StatusTypeId;
          }
          //Update Percent Complete Step
          if (wfStep.SetPercentComplete)
          {
            feature.PercentComplete = (byte)wfStep.PercentComplete;
          }
          // Update Completion Date
          if (wfStep.SetCompletionDate)
          {
            switch (wfStep.CompletionDate)
            {
              case CompletionDateTypes.Clear:
                feature.CompletionDate = OnTimeConstants.MinValidDate;
                break;
              case CompletionDateTypes.Set:
                feature.CompletionDate = DateTime.Now;
                break;
            }
          }
          // Update Assigned to
          if (wfStep.ReassignItem)
          {
            if (wfStep.ReassignUserId == -1)
            {
              //Assign Item to current user id
              feature.AssignedToId = int.Parse(Thread.CurrentPrincipal.Identity.Name);
            }
            else
            {
              feature.AssignedToId = wfStep.ReassignUserId;
            }
          }
          //Update Feature
          try
          {
            features.UpdateFeature(feature, AuditSources.AddIn, false);
            RefreshData();
            RefreshControls();
          }
          catch (RecordNotUpdatedException)
          {
            MessageBox.Show(_rm.GetString("recordChangedMessage"), _rm.GetString("recordChanged"));
          }
        }
      }
    }

    /// <summary>
    /// Database setup and About work without a user; a successful database change clears the user
    /// and selection, frees all data and runs LoadControl again. Every other item needs a logged-in
    /// user.
    /// </summary>
    private void toolBar_ButtonClick(object sender, TD.SandBar.ToolBarItemEventArgs e)
    {
      if (e.Item == manageDbButtonItem)
      {
        if (ManageDatabase())
        {
          _currentUser = null;
          _selectedItem = null;
          _selectedItemId = 0;
          MembersDispose();
          LoadControl();

        }
      }
      else
       if (e.Item == aboutButtonItem)
      {
        About about = new About();
        about.ShowDialog();
      }
      else
      {
        if (_currentUser != null)
        {
          if (e.Item == refreshButtonItem)
          {
             RefreshData();
            RefreshControls();
          }
          else if (e.Item == workflowDropDownMenuItem)
          {
            workflowDropDownMenuItem.Show();
          }
          else if (e.Item == filtersDropDownMenuItem)
          {
            filtersDropDownMenuItem.Show();
          }
          else if (e.Item == addDefectButtonItem)
          {
            AddDefect();
          }
          else if (e.Item == addFeatureButtonItem)
          {
            AddFeature();
          }
          else if (e.Item == deleteButtonItem)
          {
            DeleteItem();
          }
          else if (e.Item == editButtonItem)
          {
            EditItem();
          }
          else if (e.Item == searchButtonItem)
          {
            // The search button stores the typed text, keeps it in the history and refills.
            _currentUser.Settings.AddInSettings.SearchString = searchComboBoxItem.ComboBox.Text;
            if (searchComboBoxItem.ComboBox.FindStringExact(searchComboBoxItem.ComboBox.Text) == -1)
            {
              searchComboBoxItem.ComboBox.Items.Add(searchComboBoxItem.ComboBox.Text);
            }
            FillItems();
          }
          else if (e.Item == clearSearchButtonItem)
          {
            _currentUser.Settings.AddInSettings.SearchString = "";
            if (searchComboBoxItem.ComboBox.FindStringExact("") == -1)
            {
              searchComboBoxItem.ComboBox.Items.Add("");
            }
            searchComboBoxItem.ComboBox.Text = "";
            FillItems();
          }
          else if (e.Item == manageProjectsButtonItem)
          {
            _currentUser.Settings.AddInSettings.ShowManageProjects = !_currentUser.Settings.AddInSettings.ShowManageProjects;
            RefreshSplitter();
          }
          else if (e.Item == usersButtonItem)
          {
            ManageUsers();
          }
          else if (e.Item == columnsButtonItem)
          {
            // Captures the current layout first so the dialog edits up-to-date settings; OK saves
            // them on the user, rebuilds the columns and refills the rows.
            GetGridSettings();

            EditGridSettingsForm editGridForm = new EditGridSettingsForm();
            editGridForm.Settings = _gridSettings;
            if (editGridForm.ShowDialog() == DialogResult.OK)
            {
              _currentUser.Settings.AddInSettings.ItemGridSettings = _gridSettings.GetSettings();
              PrepareGridColumns();
              FillItems();
            }
          }
        }
      }
    }

    /// <summary>
    /// Saves the panel width, which FillProjectsTreeview restores on the next fill.
    /// </summary>
    private void addinSplitter_SplitterMoved(object sender, System.Windows.Forms.SplitterEventArgs e)
    {
      if (_currentUser != null)
      {
        _currentUser.Settings.AddInSettings.ManageProjectsWidth = projectsGroupBox.Width;
      }
    }
    #endregion
  }
}
