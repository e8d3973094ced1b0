/*
 * The main MDI window of a SQL query tool. Its drop-down lists databases, its tree is filled once
 * per database, and each query window is an MDI child. Binding the database list on load triggers
 * cmbDatabase_SelectedIndexChanged, which reads credentials from appSettings and builds a new
 * SqlDBHandler for the chosen database. ExecuteQuery splits the active window's text into batches,
 * runs each through that handler and hands each returned table to the window's grid, while
 * collecting error text for Help > Show Errors. Files are plain text, with the path kept in the
 * child's Tag, and printing and preview share pdQuery_PrintPage and its myReader position.
 */
namespace QASharp {
  using System;
  using System.Drawing;
  using System.ComponentModel;
  using System.Data;
  using System.Windows.Forms;
  using System.Data.SqlClient;
  using DataLayer;
  using DBControls;
  using Common;
  using System.IO;
  using System.Drawing.Printing;
  public class frmQASharp : System.Windows.Forms.Form {
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Replaced whenever the database selection changes, so these constructor values only matter
    /// until the first selection.
    /// </summary>
    private DataLayer.SqlDBHandler dbh = new DataLayer.SqlDBHandler("", "master", "sa", "");
    /// <summary>
    /// Supplies the database list that frmQASharp_Load binds to the drop-down and walks to fill the
    /// tree.
    /// </summary>
    private DataBase db = new DataBase();
    /// <summary>
    /// Holds the drop-down's display text, and the handler is built with this text rather than with
    /// the bound value column.
    /// </summary>
    private string currentDatabase = "master";
    /// <summary>
    /// Collects every table returned by the last execution; ExecuteQuery replaces it before each
    /// new run.
    /// </summary>
    private DataSet ds;
    private string[] arrQuery;
    /// <summary>
    /// Holds one handler message and one newline per batch of the last run; ShowErrors reads it
    /// until the next run resets it.
    /// </summary>
    private string ErrorText = "";
    private ImageList imlToolBar;
    private ToolBarButton tbNew;
    private ToolBarButton tbOpen;
    private ToolBarButton tbSave;
    private ToolBarButton tbCut;
    private ToolBarButton tbCopy;
    private ToolBarButton tbPaste;
    private ToolBarButton tbSep;
    private ToolBarButton tbExecute;
    private string fileName="";
    /// <summary>
    /// These four are refilled from appSettings on every selection change, not once at start-up.
    /// </summary>
    private string uid="";
    private string pwd="";
    private string server="";
    private string database="";
    public System.Windows.Forms.ComboBox cmbDatabase;
    private System.Windows.Forms.ToolBar tbMain;
    private System.Windows.Forms.MainMenu mnuMain;
    private System.Windows.Forms.MenuItem mnuWindow;
    private System.Windows.Forms.OpenFileDialog openFD;
    private System.Windows.Forms.SaveFileDialog saveFD;
    private System.Windows.Forms.MenuItem mnuFile;
    private System.Windows.Forms.MenuItem mnuFileConnect;
    private System.Windows.Forms.MenuItem menuItem1;
    private System.Windows.Forms.MenuItem menuItem2;
    private System.Windows.Forms.MenuItem mnuFileExit;
    public System.Windows.Forms.StatusBar sbMain;
    private System.Windows.Forms.StatusBarPanel sbStatus;
    private System.Windows.Forms.MenuItem mnuHelp;
    /// <summary>
    /// Shared between successive PrintPage calls, so its read position carries one page's end into
    /// the next page.
    /// </summary>
    private StringReader myReader;
    private System.Windows.Forms.MenuItem mnuHelpShowErrors;
    private System.Windows.Forms.Panel pnlServer;
    private System.Windows.Forms.MenuItem mnuTools;
    private System.Windows.Forms.MenuItem mnuToolsObjectBrowser;
    private System.Windows.Forms.MenuItem mnuToolsOBShowHide;
    private System.Windows.Forms.MenuItem mnuFileNew;
    private System.Windows.Forms.MenuItem mnuFileOpen;
    private System.Windows.Forms.MenuItem mnuFileSave;
    public DBControls.DataBaseTree dataBaseTree1;
    private System.Windows.Forms.MenuItem mnuFilePrint;
    private System.Drawing.Printing.PrintDocument pdQuery;
    private System.Windows.Forms.MenuItem mnuFilePrintPreview;
    private System.Windows.Forms.PrintDialog printDialog1;
    private System.Windows.Forms.MenuItem mnuPrintSettings;
    private System.Windows.Forms.MenuItem mnuHelpAbout;

    public frmQASharp() {
      InitializeComponent();
    }
    protected override void Dispose(bool disposing) {
      if(disposing) {
	if(components != null) {
	  components.Dispose();
	}
      }
      base.Dispose(disposing);
    }
    /// <summary>
    /// Each toolbar button's Tag must match a case in toolBar1_ButtonClick. Index sets the order
    /// within File, so Print Settings, with Index 3, sits between Save and Print Preview even
    /// though it is set up last.
    /// </summary>
    private void InitializeComponent() {
      this.components = new System.ComponentModel.Container();
      System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmQASharp));
      this.cmbDatabase = new System.Windows.Forms.ComboBox();
      this.tbMain = new System.Windows.Forms.ToolBar();
      this.tbNew = new System.Windows.Forms.ToolBarButton();
      this.tbOpen = new System.Windows.Forms.ToolBarButton();
      this.tbSave = new System.Windows.Forms.ToolBarButton();
      this.tbCut = new System.Windows.Forms.ToolBarButton();
      this.tbCopy = new System.Windows.Forms.ToolBarButton();
      this.tbPaste = new System.Windows.Forms.ToolBarButton();
      this.tbSep = new System.Windows.Forms.ToolBarButton();
      this.tbExecute = new System.Windows.Forms.ToolBarButton();
      this.imlToolBar = new System.Windows.Forms.ImageList(this.components);
      this.mnuMain = new System.Windows.Forms.MainMenu();
      this.mnuFile = new System.Windows.Forms.MenuItem();
      this.mnuFileNew = new System.Windows.Forms.MenuItem();
      this.mnuFileOpen = new System.Windows.Forms.MenuItem();
      this.mnuFileSave = new System.Windows.Forms.MenuItem();
      this.mnuFilePrintPreview = new System.Windows.Forms.MenuItem();
      this.mnuFilePrint = new System.Windows.Forms.MenuItem();
      this.mnuFileConnect = new System.Windows.Forms.MenuItem();
      this.menuItem1 = new System.Windows.Forms.MenuItem();
      this.menuItem2 = new System.Windows.Forms.MenuItem();
      this.mnuFileExit = new System.Windows.Forms.MenuItem();
      this.mnuTools = new System.Windows.Forms.MenuItem();
      this.mnuToolsObjectBrowser = new System.Windows.Forms.MenuItem();
      this.mnuToolsOBShowHide = new System.Windows.Forms.MenuItem();
      this.mnuWindow = new System.Windows.Forms.MenuItem();
      this.mnuHelp = new System.Windows.Forms.MenuItem();
      this.mnuHelpShowErrors = new System.Windows.Forms.MenuItem();
      this.mnuHelpAbout = new System.Windows.Forms.MenuItem();
      this.openFD = new System.Windows.Forms.OpenFileDialog();
      this.saveFD = new System.Windows.Forms.SaveFileDialog();
      this.sbMain = new System.Windows.Forms.StatusBar();
      this.sbStatus = new System.Windows.Forms.StatusBarPanel();
      this.pnlServer = new System.Windows.Forms.Panel();
      this.dataBaseTree1 = new DBControls.DataBaseTree();
      this.pdQuery = new System.Drawing.Printing.PrintDocument();
      this.printDialog1 = new System.Windows.Forms.PrintDialog();
      this.mnuPrintSettings = new System.Windows.Forms.MenuItem();
      ((System.ComponentModel.ISupportInitialize)(this.sbStatus)).BeginInit();
      this.pnlServer.SuspendLayout();
      this.SuspendLayout();
      // 
      // cmbDatabase
      // 
      this.cmbDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cmbDatabase.Location = new System.Drawing.Point(296, 3);
      this.cmbDatabase.Name = "cmbDatabase";
      this.cmbDatabase.Size = new System.Drawing.Size(160, 21);
      this.cmbDatabase.TabIndex = 7;
      this.cmbDatabase.SelectedIndexChanged += new System.EventHandler(this.cmbDatabase_SelectedIndexChanged);
      // 
      // tbMain
      // 
      this.tbMain.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
      this.tbMain.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																															this.tbNew,
																															this.tbOpen,
																															this.tbSave,
																															this.tbCut,
																															this.tbCopy,
																															this.tbPaste,
																															this.tbSep,
																															this.tbExecute});
      this.tbMain.DropDownArrows = true;
      this.tbMain.ImageList = this.imlToolBar;
      this.tbMain.Name = "tbMain";
      this.tbMain.ShowToolTips = true;
      this.tbMain.Size = new System.Drawing.Size(784, 25);
      this.tbMain.TabIndex = 9;
      this.tbMain.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.toolBar1_ButtonClick);
      // 
      // tbNew
      // 
      this.tbNew.ImageIndex = 0;
      this.tbNew.Tag = "New";
      // 
      // tbOpen
      // 
      this.tbOpen.ImageIndex = 1;
      this.tbOpen.Tag = "Open";
      // 
      // tbSave
      // 
      this.tbSave.ImageIndex = 2;
      this.tbSave.Tag = "Save";
      // 
      // tbCut
      // 
      this.tbCut.ImageIndex = 3;
      this.tbCut.Tag = "Cut";
      this.tbCut.Visible = false;
      // 
      // tbCopy
      // 
      this.tbCopy.ImageIndex = 4;
      this.tbCopy.Tag = "Copy";
      this.tbCopy.Visible = false;
      // 
      // tbPaste
      // 
      this.tbPaste.ImageIndex = 5;
      this.tbPaste.Tag = "Paste";
      this.tbPaste.Visible = false;
      // 
      // tbSep
      // 
      this.tbSep.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
      // 
      // tbExecute
      // 
      this.tbExecute.ImageIndex = 6;
      this.tbExecute.Tag = "Execute";
      this.tbExecute.ToolTipText = "Press \"F5\" to execute query";
      // 
      // imlToolBar
      // 
      this.imlToolBar.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
      this.imlToolBar.ImageSize = new System.Drawing.Size(16, 16);
      this.imlToolBar.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imlToolBar.ImageStream")));
      this.imlToolBar.TransparentColor = System.Drawing.Color.Transparent;
      // 
      // mnuMain
      // 
      this.mnuMain.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuFile,
																						this.mnuTools,
																						this.mnuWindow,
																						this.mnuHelp});
      // 
      // mnuFile
      // 
      this.mnuFile.Index = 0;
      this.mnuFile.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuFileNew,
																						this.mnuFileOpen,
																						this.mnuFileSave,
																						this.mnuPrintSettings,
																						this.mnuFilePrintPreview,
																						this.mnuFilePrint,
																						this.mnuFileConnect,
																						this.menuItem1,
																						this.menuItem2,
																						this.mnuFileExit});
      this.mnuFile.Text = "File";
      // 
      // mnuFileNew
      // 
      this.mnuFileNew.Index = 0;
      this.mnuFileNew.Text = "&New";
      this.mnuFileNew.Click += new System.EventHandler(this.mnuFileNew_Click);
      // 
      // mnuFileOpen
      // 
      this.mnuFileOpen.Index = 1;
      this.mnuFileOpen.Text = "&Open...";
      this.mnuFileOpen.Click += new System.EventHandler(this.mnuFileOpen_Click);
      // 
      // mnuFileSave
      // 
      this.mnuFileSave.Index = 2;
      this.mnuFileSave.Text = "&Save";
      this.mnuFileSave.Click += new System.EventHandler(this.mnuFileSave_Click);
      // 
      // mnuFilePrintPreview
      // 
      this.mnuFilePrintPreview.Index = 4;
      this.mnuFilePrintPreview.Text = "Print Pre&view";
      this.mnuFilePrintPreview.Click += new System.EventHandler(this.mnuFilePrintPreview_Click);
      // 
      // mnuFilePrint
      // 
      this.mnuFilePrint.Index = 5;
      this.mnuFilePrint.Text = "&Print...";
      this.mnuFilePrint.Click += new System.EventHandler(this.mnuFilePrint_Click);
      // 
      // mnuFileConnect
      // 
      this.mnuFileConnect.Index = 6;
      this.mnuFileConnect.Text = "&Connect...";
      this.mnuFileConnect.Click += new System.EventHandler(this.mnuFileConnect_Click);
      // 
      // menuItem1
      // 
      this.menuItem1.Index = 7;
      this.menuItem1.Text = "&Disconnect";
      this.menuItem1.Visible = false;
      // 
      // menuItem2
      // 
      this.menuItem2.Index = 8;
      this.menuItem2.Text = "-";
      // 
      // mnuFileExit
      // 
      this.mnuFileExit.Index = 9;
      this.mnuFileExit.Text = "E&xit";
      this.mnuFileExit.Click += new System.EventHandler(this.mnuFileExit_Click);
      // 
      // mnuTools
      // 
      this.mnuTools.Index = 1;
      this.mnuTools.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuToolsObjectBrowser});
      this.mnuTools.Text = "&Tools";
      // 
      // mnuToolsObjectBrowser
      // 
      this.mnuToolsObjectBrowser.Index = 0;
      this.mnuToolsObjectBrowser.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																													this.mnuToolsOBShowHide});
      this.mnuToolsObjectBrowser.Text = "Object &Browser";
      // 
      // mnuToolsOBShowHide
      // 
      this.mnuToolsOBShowHide.Checked = true;
      this.mnuToolsOBShowHide.Index = 0;
      this.mnuToolsOBShowHide.Shortcut = System.Windows.Forms.Shortcut.F8;
      this.mnuToolsOBShowHide.Text = "&Show/Hide";
      this.mnuToolsOBShowHide.Click += new System.EventHandler(this.mnuToolsOBShowHide_Click);
      // 
      // mnuWindow
      // 
      this.mnuWindow.Index = 2;
      this.mnuWindow.MdiList = true;
      this.mnuWindow.Text = "Window";
      // 
      // mnuHelp
      // 
      this.mnuHelp.Index = 3;
      this.mnuHelp.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																						this.mnuHelpShowErrors,
																						this.mnuHelpAbout});
      this.mnuHelp.Text = "&Help";
      // 
      // mnuHelpShowErrors
      // 
      this.mnuHelpShowErrors.Index = 0;
      this.mnuHelpShowErrors.Text = "&Show Errors";
      this.mnuHelpShowErrors.Click += new System.EventHandler(this.mnuHelpShowErrors_Click);
      // 
      // mnuHelpAbout
      // 
      this.mnuHelpAbout.Index = 1;
      this.mnuHelpAbout.Text = "&About...";
      this.mnuHelpAbout.Click += new System.EventHandler(this.mnuHelpAbout_Click);
      // 
      // saveFD
      // 
      this.saveFD.FileName = "doc1";
      // 
      // sbMain
      // 
      this.sbMain.Location = new System.Drawing.Point(0, 423);
      this.sbMain.Name = "sbMain";
      this.sbMain.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																					this.sbStatus});
      this.sbMain.ShowPanels = true;
      this.sbMain.Size = new System.Drawing.Size(784, 22);
      this.sbMain.TabIndex = 11;
      // 
      // sbStatus
      // 
      this.sbStatus.Width = 180;
      // 
      // pnlServer
      // 
      this.pnlServer.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
      this.pnlServer.Controls.AddRange(new System.Windows.Forms.Control[] {
																					 this.dataBaseTree1});
      this.pnlServer.Dock = System.Windows.Forms.DockStyle.Left;
      this.pnlServer.Location = new System.Drawing.Point(0, 25);
      this.pnlServer.Name = "pnlServer";
      this.pnlServer.Size = new System.Drawing.Size(168, 398);
      this.pnlServer.TabIndex = 13;
      // 
      // dataBaseTree1
      // 
      this.dataBaseTree1.Dock = System.Windows.Forms.DockStyle.Fill;
      this.dataBaseTree1.Name = "dataBaseTree1";
      this.dataBaseTree1.Size = new System.Drawing.Size(164, 394);
      this.dataBaseTree1.TabIndex = 0;
      this.dataBaseTree1.OnSPSelected += new System.EventHandler(this.Tree_SPSelected);
      // 
      // pdQuery
      // 
      this.pdQuery.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.pdQuery_PrintPage);
      // 
      // mnuPrintSettings
      // 
      this.mnuPrintSettings.Index = 3;
      this.mnuPrintSettings.Text = "Print Se&ttings...";
      this.mnuPrintSettings.Click += new System.EventHandler(this.mnuPrintSettings_Click);
      // 
      // frmQASharp
      // 
      this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
      this.ClientSize = new System.Drawing.Size(784, 445);
      this.Controls.AddRange(new System.Windows.Forms.Control[] {
																			this.pnlServer,
																			this.sbMain,
																			this.cmbDatabase,
																			this.tbMain});
      this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
      this.IsMdiContainer = true;
      this.KeyPreview = true;
      this.Menu = this.mnuMain;
      this.Name = "frmQASharp";
      this.Text = "QA Sharp";
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmQASharp_KeyDown);
      this.Load += new System.EventHandler(this.frmQASharp_Load);
      ((System.ComponentModel.ISupportInitialize)(this.sbStatus)).EndInit();
      this.pnlServer.ResumeLayout(false);
      this.ResumeLayout(false);

    }

    /// <summary>
    /// Windows Forms and its common dialogs need the single-threaded apartment.
    /// </summary>
    [STAThread]
      static void Main() 
    {
      Application.Run(new frmQASharp());
    }
    /// <summary>
    /// Setting DataSource on a table with rows raises SelectedIndexChanged, which loads server, uid
    /// and pwd before FillTree uses them below. Column 0 is the display name and column 1 the
    /// value.
    /// </summary>
    private void frmQASharp_Load(object sender, System.EventArgs e) {
      // A null table shows up as an exception on the first use inside the try below, and its
      // message is shown.
      DataTable dt=db.GetDatabases();
      try {
	this.cmbDatabase.DisplayMember = dt.Columns[0].ToString();
	this.cmbDatabase.ValueMember = dt.Columns[1].ToString();
	this.cmbDatabase.DataSource = dt;
	Common.SetDefaultDatabase(cmbDatabase);
      }
      catch(Exception ex1) {
	MessageBox.Show(ex1.Message);
	// If the database list fails to bind, no query window is opened and the tree is not filled.
	return;
      }
      try {
	//Create a new internal document
	NewDocument();
      }
      catch(Exception ex1) {
	MessageBox.Show(ex1.Message);
      }
      // One FillTree call per database row, with column 0, the display name, as the database name;
      // three databases give three calls.
      foreach(DataRow dtrow in dt.Rows) {
	dataBaseTree1.FillTree(server, dtrow[0].ToString(), uid, pwd, Persist.IsTrusted);
      }
    }
    private void cmbDatabase_SelectedIndexChanged(object sender, System.EventArgs e) {
      currentDatabase = cmbDatabase.Text;
      // GetValues returns null for a missing key, so uid, pwd, server and database must all be
      // present in appSettings.
      string[] arr = System.Configuration.ConfigurationSettings.AppSettings.GetValues("uid");
      // GetValues can return several values for a repeated key, and only the first is used.
      uid=arr[0];
      arr = System.Configuration.ConfigurationSettings.AppSettings.GetValues("pwd");
      pwd=arr[0];
      arr = System.Configuration.ConfigurationSettings.AppSettings.GetValues("server");
      server=arr[0];
      arr = System.Configuration.ConfigurationSettings.AppSettings.GetValues("database");
      // The "database" setting is kept in the field, but the handler below is built with
      // currentDatabase.
      database=arr[0];

      // Each change of database builds a new handler for that database.
      dbh=new SqlDBHandler(server,currentDatabase,uid,pwd);
    }
    /// <summary>
    /// Opens a new query window preloaded with the text that the tree exposes for the selected
    /// procedure.
    /// </summary>
    private void Tree_SPSelected(object o, System.EventArgs e) {
      NewDocument(dataBaseTree1.SPText);
    }
    /// <summary>
    /// Nothing runs unless the active MDI child is a query window, because it is cast to
    /// frmQueryWriter. Each batch adds its ERR_MSG and a newline, so a result with only newlines
    /// trims to empty and means no errors.
    /// </summary>
    private void ExecuteQuery() {
      if (!(ActiveMdiChild is frmQueryWriter)) return;
      // An empty batch returns before calling the handler, so clearing ERR_MSG keeps a previous
      // run's message from being counted for a leading empty batch.
      dbh.ERR_MSG = "";
      ErrorText = "";
      ((frmQueryWriter)ActiveMdiChild).DisposeTabPages();
      ((frmQueryWriter)ActiveMdiChild).ResetButtonIndex();
      // On the first run ds is null and the two-argument overload creates it with the name
      // "result"; later runs replace it here with an unnamed DataSet.
      if(ds != null) {
	ds.Tables.Clear();
	ds = new DataSet();
	arrQuery = null;
      }
      AddToArray(((frmQueryWriter)ActiveMdiChild).rtbQueryPad.Text);
      // If one batch throws, the message is shown and the remaining batches still run.
      foreach(string strQuery in arrQuery) {
	// Each batch goes through Fill, which opens its own connection per call.
	ExecuteQuery(currentDatabase, strQuery);
	// If the second of two batches fails with "Invalid object name 'x'.", ErrorText becomes
	// "\nInvalid object name 'x'.\n", which does not trim to empty.
	ErrorText = ErrorText + dbh.ERR_MSG + "\n";
      }

      if (ErrorText.Trim()=="")
	sbStatus.Text = "Query batch completed.";
      else
	sbStatus.Text = "Query batch completed with errors.";
    }
    private void ExecuteQuery(string dataBaseName, string query) {
      if (ds==null)
	ds = new DataSet("result");

      // Empty pieces, such as text after a final "go", are skipped without touching the grid.
      if (query.Trim()=="")
	return;
      try {
	// ExecDT catches its own failures, returning null and setting ERR_MSG, so a failed batch adds
	// no tab; the catch below only sees exceptions from adding or rendering the table.
	DataTable qt = dbh.ExecDT(query);
	if (qt!=null)
	  {
	    ds.Tables.Add(qt);
	    ((frmQueryWriter)ActiveMdiChild).RenderGrid(qt);		

	  }
      }
      catch(Exception e) {
	MessageBox.Show(e.Message);
      }
    }
    /// <summary>
    /// Splits the script on the whole word "go" in any case. "select 1 GO select 2" gives "select 1
    /// " and " select 2". "goto" is not split, but a "go" inside a string or comment is.
    /// </summary>
    private void AddToArray(string QueryText) {
      System.Text.RegularExpressions.Regex r = new 
	System.Text.RegularExpressions.Regex(@"\bgo\b",
	System.Text.RegularExpressions.RegexOptions.IgnoreCase);
      // A script without any "go" gives a one-element array holding the whole text.
      arrQuery = r.Split(QueryText);
    }
    private void ShowErrors() {
      if (ErrorText.Trim()=="")
	MessageBox.Show("No Errors.");
      else
	MessageBox.Show(ErrorText);
    }
    private void toolBar1_ButtonClick(object sender,
      System.Windows.Forms.ToolBarButtonClickEventArgs e) {
      // Dispatch is by Tag string. The hidden Cut, Copy and Paste buttons match no case.
      switch(e.Button.Tag.ToString()) {
	case "New" : NewDocument();
	  break;

	case "Open" : OpenFile();
	  break;

	case "Save" : SaveFile();
	  break;

	case "Execute" : ExecuteQuery();
	  break;
      }
    }
    private void SaveFile() {
      if (!(ActiveMdiChild is frmQueryWriter)) return;
      frmQueryWriter frm = (frmQueryWriter)ActiveMdiChild;

      // A window opened from a file has its path in Tag, so it is saved there without asking. A
      // window whose Tag is blank is not saved.
      if (frm.Tag!=null) {
	if (frm.Tag.ToString().Trim() != "")
	  frm.rtbQueryPad.SaveFile(frm.Tag.ToString(), System.Windows.Forms.RichTextBoxStreamType.PlainText);	
      }
      else {
	// Cancelling leaves Tag null, so the next save asks for a path again.
	if (saveFD.ShowDialog() != DialogResult.OK)
	  return;
	frm.rtbQueryPad.SaveFile(saveFD.FileName, System.Windows.Forms.RichTextBoxStreamType.PlainText);	
	frm.Text = saveFD.FileName;
	// From now on Tag holds the path, so later saves overwrite this file without the dialog.
	frm.Tag = saveFD.FileName;
      }
    }
    private void OpenFile() {
      if (openFD.ShowDialog() == DialogResult.OK && openFD.FileName.Trim() !="") {
	fileName = openFD.FileName;
	frmQueryWriter frm = new frmQueryWriter();
	// The text is loaded before the window is shown, so it opens already filled.
	frm.rtbQueryPad.LoadFile(fileName, System.Windows.Forms.RichTextBoxStreamType.PlainText);	
	frm.MdiParent = this;
	frm.Text = fileName;
	frm.Tag = fileName;
	frm.Show();
      }
    }
    /// <summary>
    /// Neither overload sets Tag, so the first save of a new window always asks for a path.
    /// </summary>
    private void NewDocument() {
      frmQueryWriter frm = new frmQueryWriter();
      frm.MdiParent = this;
      frm.Show();
      sbStatus.Text="Ready";
    }
    private void NewDocument(string textToDisplay) {
      frmQueryWriter frm = new frmQueryWriter();
      frm.MdiParent = this;
      frm.rtbQueryPad.Text=textToDisplay;
      frm.Show();
      sbStatus.Text="Ready";
    }
    private void mnuFileExit_Click(object sender, System.EventArgs e) {
      // Ends the process at once, without the forms' normal closing.
      System.Environment.Exit(0);
    }
    /// <summary>
    /// F5 reaches this handler even while the editor has focus, because KeyPreview is true.
    /// </summary>
    private void frmQASharp_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
      if (e.KeyCode==System.Windows.Forms.Keys.F5 ) {
	ExecuteQuery();
      }
    }
    private void mnuHelpAbout_Click(object sender, System.EventArgs e) {
      MessageBox.Show("QASharp V1.3", "QASharp");
    }
    private void mnuFileConnect_Click(object sender, System.EventArgs e) {
      frmConnect frm = new frmConnect();
      frm.MdiParent = this;
      frm.Show();
    }
    private void mnuHelpShowErrors_Click(object sender, System.EventArgs e) {
      ShowErrors();
    }
    /// <summary>
    /// The check mark mirrors the panel's visibility and starts checked, as the designer sets it;
    /// F8 also toggles it.
    /// </summary>
    private void mnuToolsOBShowHide_Click(object sender, System.EventArgs e) {
      if (mnuToolsOBShowHide.Checked==false) {
	pnlServer.Visible = true;
	mnuToolsOBShowHide.Checked = true;
      }
      else {
	pnlServer.Visible = false;
	mnuToolsOBShowHide.Checked = false;
      }
    }
    private void mnuFileNew_Click(object sender, System.EventArgs e) {
      NewDocument();
    }
    private void mnuFileOpen_Click(object sender, System.EventArgs e) {
      OpenFile();
    }
    private void mnuFileSave_Click(object sender, System.EventArgs e) {
      SaveFile();	
    }
    private void dataBaseTree1_Load(object sender, System.EventArgs e) {
    }
    private void mnuFilePrint_Click(object sender, System.EventArgs e) {
      if (!(ActiveMdiChild is frmQueryWriter)) return;

      frmQueryWriter frm = (frmQueryWriter)ActiveMdiChild;

      printDialog1.Document = pdQuery;
      // Reset the reader before printing, because pdQuery_PrintPage reads it from its current
      // position.
      myReader = new StringReader(frm.rtbQueryPad.Text);
      // The print dialog and the preview leave their print controllers on the document, so each
      // print or preview starts again from the standard one.
      pdQuery.PrintController = new StandardPrintController();
      // Because Document was assigned above, the printer chosen here becomes pdQuery's printer for
      // this print.
      if(printDialog1.ShowDialog() == DialogResult.OK) {
	pdQuery.Print();
      }
    }
    /// <summary>
    /// Prints one page per call. myReader keeps its position between calls, so each page picks up
    /// where the last one stopped, and Print or Preview must create a new reader first; after the
    /// last page it starts again at the top, so the preview's own Print has the whole text. With a
    /// 900-unit margin height and a 15-unit font height, linesPerPage is 60.
    /// </summary>
    protected void pdQuery_PrintPage(object sender, PrintPageEventArgs ev) {
      float linesPerPage = 0;
      float yPos = 0;
      int count = 0;
      float leftMargin = ev.MarginBounds.Left;
      float topMargin = ev.MarginBounds.Top;
      string line=null;

      // The font is taken from the active window on every page. Print and Preview have both
      // checked that this window is a query window before printing starts.
      frmQueryWriter frm = (frmQueryWriter)ActiveMdiChild;
      Font printFont = frm.rtbQueryPad.Font;
      SolidBrush myBrush = new SolidBrush(Color.Black);
      // linesPerPage stays a float, so a value of 61.5 lets count run from 0 to 61 and prints 62
      // lines.
      linesPerPage = ev.MarginBounds.Height / printFont.GetHeight(ev.Graphics);
      while(count < linesPerPage &&
	((line=myReader.ReadLine()) != null)) {
	yPos = topMargin + (count * 
	  printFont.GetHeight(ev.Graphics));
	// Each DrawString starts one line-height below the last, so the nth line on a page sits at
	// topMargin + n * font height.
	ev.Graphics.DrawString(line, printFont, myBrush, leftMargin, yPos, 
	  new StringFormat());
	count++;
      }
      // When the loop stops at the line limit, ReadLine is not called again, so line still holds
      // the last printed line and another page is requested.
      if(line != null) {
	ev.HasMorePages = true;
      }
      else {
	ev.HasMorePages = false;
	myReader = new StringReader(frm.rtbQueryPad.Text);
      }
      myBrush.Dispose();
    }
    private void mnuFilePrintPreview_Click(object sender, System.EventArgs e) {
      if (!(ActiveMdiChild is frmQueryWriter)) return;
      frmQueryWriter frm = (frmQueryWriter)ActiveMdiChild;

      try {
	// Preview runs the same PrintPage handler, so the reader has to be reset here as well.
	myReader = new StringReader(frm.rtbQueryPad.Text);
	PrintPreviewDialog objPPdialog = new PrintPreviewDialog();
	objPPdialog.Document = pdQuery;
	objPPdialog.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
	pdQuery.PrintController = new StandardPrintController();
	objPPdialog.ShowDialog();
	// A form shown with ShowDialog is hidden, not disposed, when it closes, so it is disposed
	// here.
	objPPdialog.Dispose();

      }
      catch(Exception excep) {
	// Preview errors are written to the console only, not shown to the user.
	Console.WriteLine(excep.Message);
      }
    }
    /// <summary>
    /// Assigning Document ties the dialog to pdQuery's printer settings, which later Print and
    /// Print Preview runs use.
    /// </summary>
    private void mnuPrintSettings_Click(object sender, System.EventArgs e) {
      printDialog1.Document = pdQuery;
      printDialog1.ShowDialog();
    }
  }
}
