/*
 * Shows SQL Server objects in a tree of server, database and Tables, Views and Stored Procedures
 * folders, and opens the selected object. A fill call stores the connection fields through
 * ValidateConnection, then lists tables, views and procedures through SqlDBHandler and adds the
 * names not yet shown. The refresh menu clears the tree and fills it again for each database on
 * the stored server. Selecting a node records its database, bracketed name and kind; the View and
 * Edit menus then open a grid form for a table or view, or load a procedure's text into SPText and
 * raise OnSPSelected.
 */
namespace DBControls
{
	using System;
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;
	using System.Data;
	using DataLayer;
	using QASharp;

	/// <summary>
	/// Summary description for databaseTree.
	/// </summary>
	public class DataBaseTree : System.Windows.Forms.UserControl
	{
        private System.Windows.Forms.TreeView tvDataBase;
        private System.ComponentModel.IContainer components;
		/// <summary>
		/// Holds the text of the last stored procedure read by ShowEditorForSP; OnSPSelected
		/// handlers read it here.
		/// </summary>
		public string SPText;
		private System.Windows.Forms.ContextMenu ctxAction;
		private System.Windows.Forms.MenuItem mnuOpen;
		private System.Windows.Forms.MenuItem mnuEdit;
		/// <summary>
		/// Database of the selected node, taken from its grandparent; editors use it instead of
		/// _database.
		/// </summary>
		private string selectedDatabase;
		private System.Windows.Forms.ImageList imlTree;
		private System.Windows.Forms.MenuItem mnuRefresh;
        /// <summary>
        /// Name of the selected node wrapped in brackets, as "[name]".
        /// </summary>
        private string selectedTable;
		/// <summary>
		/// Kind of the selected node, "VIEW", "SP" or "TABLE", set in tvDataBase_AfterSelect and
		/// read by OpenEditor.
		/// </summary>
		private string SELECTED_OBJECT;
		private string _server = "";
		private string _database = "";
		private string _uid = "";
		/// <summary>
		/// Set by the public FillTree and reused by the refresh menu to choose integrated or login
		/// security.
		/// </summary>
		private bool _isTrusted = false;
		private string _pwd = "";
		private delegate void EditClick(object sender, System.EventArgs e);
		private delegate void OpenClick(object sender, System.EventArgs e);

		/// <summary>
		/// Raised after SPText is filled, with the tree view as sender.
		/// </summary>
		public event EventHandler OnSPSelected;

		public DataBaseTree()
		{
			InitializeComponent();
		}
		#region Code committed for design mode

		/// <summary>
		/// These connection properties are read-only; their fields are set only as a side effect of
		/// the ValidateConnection overloads.
		/// </summary>
		[Category("Connection"),DescriptionAttribute("Specifies the server")]
		public string Server
		{
			get
			{
				return _server;
			}
		}
		[Category("Connection"),DescriptionAttribute("Specifies the database")]
		public string Database
		{
			get
			{
				return _database;
			}
		}

		[Category("Connection"),DescriptionAttribute("Specifies the username")]
		public string UserName
		{
			get
			{
				return _uid;
			}
		}

		[Category("Connection"),DescriptionAttribute("Specifies the password")]
		public string Password
		{
			get
			{
				return _pwd;
			}
		}

	#endregion
		public void RefreshTree()
		{
			// Rebuilds from the stored connection fields, so it does nothing until a FillTree call
			// has set a server and database.
			if(ValidateConnection()==true)
				FillTree();
		}
		public void FillTree(string server,string database,string loginName,string password,bool isTrusted)
		{
			bool ret=false;
			// Stored before validation so the refresh menu reuses the same security mode.
			_isTrusted=isTrusted;
			// Validation also stores the arguments in the connection fields, even when it fails; a
			// login needs a user name, integrated security does not.
			if(isTrusted==false)
				ret=ValidateConnection(server,database,loginName,password);
			else
				ret=ValidateConnection(server,database);

				if(ret==false)
					return;

			DataTable dt;
			SqlDBHandler db;
			if(isTrusted==false)
				db= new SqlDBHandler(server,database,loginName,password);
			else{
				string connectionString="Data Source = "+server+";Integrated Security=SSPI;Initial Catalog="+database;
				db= new SqlDBHandler(connectionString);
			}
			// The server node is looked up by text anywhere in the tree and created at the top
			// level if absent.
			TreeNode rootNode=FindTreeNode(tvDataBase,server);
			// Updates are batched so the view redraws once, at EndUpdate.
			tvDataBase.BeginUpdate();
			if(rootNode==null)
			{
				rootNode=new TreeNode(server,0,0);
				tvDataBase.Nodes.Add(rootNode);
			}
			// A database node is keyed by its name among its own server's databases, so one with
			// the same name under another server, or an object named like it, is not taken for it.
			TreeNode serverNode=rootNode;
			rootNode=serverNode.Nodes[database];
			if(rootNode==null)
			{
				rootNode=serverNode.Nodes.Add(database,database,1,1);
				// The folders are added in this order and later reached by index: 0 Tables, 1
				// Views, 2 Stored Procedures.
				TreeNode tableNode=new TreeNode("Tables",2,2);
				rootNode.Nodes.Add(tableNode);
				TreeNode viewNode=new TreeNode("Views",3,3);
				rootNode.Nodes.Add(viewNode);
				TreeNode spNode=new TreeNode("Stored Procedures",4,4);
				rootNode.Nodes.Add(spNode);
			}
			
			dt=db.GetTables();
			if(dt!=null)
			{
				foreach(DataRow row in dt.Rows)
				{
					// A name already in the database's folder is skipped, so a repeated fill
					// adds no duplicates.
					TreeNode tChild=SearchRecursive(rootNode.Nodes[0],row[0].ToString());
					if(tChild==null)
						rootNode.Nodes[0].Nodes.Add(new TreeNode(row[0].ToString(),2,2));
				}
			}
			dt=null;
			dt=db.GetViews();
			if(dt!=null)
			{
				foreach(DataRow row in dt.Rows)
				{
					TreeNode tChild=SearchRecursive(rootNode.Nodes[1],row[0].ToString());
					if(tChild==null)
						rootNode.Nodes[1].Nodes.Add(new TreeNode(row[0].ToString(),2,2));
				}
			}
			dt=null;
			dt=db.GetSP();
			if(dt!=null)
			{
				foreach(DataRow row in dt.Rows)
				{
					// Only the text before the first ';' is used as the procedure name, so each
					// row must contain one; a row reading "Load;1" gives "Load".
					TreeNode tChild=SearchRecursive(rootNode.Nodes[2],row[0].ToString().Substring(0,row[0].ToString().IndexOf(";")));
					if(tChild==null)
						rootNode.Nodes[2].Nodes.Add(new TreeNode(row[0].ToString().Substring(0,row[0].ToString().IndexOf(";")),2,2));
				}
			}
			tvDataBase.EndUpdate();
		}

		/// <summary>
		/// Builds a smaller branch: the stored database's tables in its Tables folder, with no views
		/// or procedures.
		/// </summary>
		private void FillTree()
		{
			if(ValidateConnection()==false)
				return;

			DataTable dt;
			// The handler is built from the stored user name and password.
			SqlDBHandler db= new SqlDBHandler(_server,_database,_uid,_pwd);
			dt=db.GetTables();
			// Server and database nodes are found or created as in the public FillTree; a new
			// database node gets only a Tables folder, still at index 0.
			TreeNode newNode=FindTreeNode(tvDataBase,_server);
			if(newNode==null)
				newNode=tvDataBase.Nodes.Add(_server,_server,0,0);
			TreeNode serverNode=newNode;
			newNode=serverNode.Nodes[_database];
			if(newNode==null)
			{
				newNode=serverNode.Nodes.Add(_database,_database,1,1);
				newNode.Nodes.Add(new TreeNode("Tables",2,2));
			}
			// A null result leaves the created nodes empty.
			if(dt==null)
				return;
			// Names are added without a duplicate check.
			foreach(DataRow row in dt.Rows)
			{
				newNode.Nodes[0].Nodes.Add(new TreeNode(row[0].ToString(),2,2));
			}

		}
		bool ValidateConnection()
		{
			// True only when both stored fields are non-empty; the user name is not checked here.
			return (_server!="" && _database!="");
		}
		/// <summary>
		/// Both overloads store their arguments before testing them, so the fields hold the last
		/// values given even when false is returned.
		/// </summary>
		bool ValidateConnection(string server,string database)
		{
			_server=server;
			_database=database;
			return (server!="" && database!="");
		}
		bool ValidateConnection(string server,string database,string uid,string pwd)
		{
			_server=server;
			_database=database;
			_uid=uid;
			_pwd=pwd;
			return (server!="" && database!="" && uid!="");
		}
		/// <summary>
		/// Returns the first node under treeNode, at any depth, whose Text equals NodeToFind
		/// exactly, or null.
		/// </summary>
		private TreeNode SearchRecursive(TreeNode treeNode, string NodeToFind)
		{
			// Depth first: each child is compared, then searched, before its next sibling.
			foreach(TreeNode tn in treeNode.Nodes)
			{
				if (tn.Text == NodeToFind)
					return tn;
				else 
				{
					TreeNode found = SearchRecursive(tn, NodeToFind);
					if (found != null)
						return found;
				}
			}
			return null;
		}

		/// <summary>
		/// Each top-level node is compared, then searched, in turn.
		/// </summary>
		private TreeNode FindTreeNode(TreeView treeView, string NodeToFind)
		{
			// Because nested nodes are searched too, a deeper node whose text equals NodeToFind
			// can be returned.
			foreach(TreeNode tn in treeView.Nodes)
			{
				if (tn.Text == NodeToFind)
					return tn;
				
				TreeNode found = SearchRecursive(tn, NodeToFind);
				if (found != null)
					return found;
			}
			return null;
		}
		public void ClearTree()
		{
			// Removes every node; the stored connection fields are kept.
			tvDataBase.Nodes.Clear();
		}
		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(DataBaseTree));
			this.tvDataBase = new System.Windows.Forms.TreeView();
			this.ctxAction = new System.Windows.Forms.ContextMenu();
			this.mnuOpen = new System.Windows.Forms.MenuItem();
			this.mnuEdit = new System.Windows.Forms.MenuItem();
			this.mnuRefresh = new System.Windows.Forms.MenuItem();
			this.imlTree = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			this.tvDataBase.ContextMenu = this.ctxAction;
			this.tvDataBase.ImageList = this.imlTree;
			this.tvDataBase.Location = new System.Drawing.Point(6, 4);
			this.tvDataBase.Name = "tvDataBase";
			this.tvDataBase.Size = new System.Drawing.Size(232, 304);
			this.tvDataBase.TabIndex = 0;
			this.tvDataBase.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tvDataBase_AfterSelect);
			this.ctxAction.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
				this.mnuOpen,
				this.mnuEdit,
				this.mnuRefresh});
			this.mnuOpen.Index = 0;
			this.mnuOpen.Text = "&View";
			this.mnuOpen.Click += new System.EventHandler(this.mnuOpen_Click);
			this.mnuEdit.Index = 1;
			this.mnuEdit.Text = "&Edit";
			this.mnuEdit.Click += new System.EventHandler(this.mnuEdit_Click);
			this.mnuRefresh.Index = 2;
			this.mnuRefresh.Shortcut = System.Windows.Forms.Shortcut.F5;
			this.mnuRefresh.Text = "&Refresh";
			this.mnuRefresh.Click += new System.EventHandler(this.mnuRefresh_Click);
			this.imlTree.ColorDepth = System.Windows.Forms.ColorDepth.Depth8Bit;
			this.imlTree.ImageSize = new System.Drawing.Size(16, 16);
			this.imlTree.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imlTree.ImageStream")));
			this.imlTree.TransparentColor = System.Drawing.Color.Transparent;
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.tvDataBase});
			this.Name = "DataBaseTree";
			this.Size = new System.Drawing.Size(248, 312);
			this.Resize += new System.EventHandler(this.DataBaseTree_Resize);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		private void DataBaseTree_Resize(object sender, System.EventArgs e)
		{
			// Keeps the tree view sized to the control, offset by 5 pixels.
			this.tvDataBase.Top=5;
			this.tvDataBase.Left=5;
			this.tvDataBase.Height=this.Height-5;
			this.tvDataBase.Width=this.Width-5;
		}
		#region Editor Task
		private void mnuOpen_Click(object sender, System.EventArgs e)
		{
			// View opens the grid read-only; Edit opens it writable.
			OpenEditor(true);
		}

		private void mnuEdit_Click(object sender, System.EventArgs e)
		{
			OpenEditor(false);
		}
		private void OpenEditor(bool isReadOnly)
		{
			// Any other value, including null before a selection, takes the stored procedure path.
			if(SELECTED_OBJECT=="VIEW" || SELECTED_OBJECT=="TABLE")
				ShowEditorForTableView(isReadOnly);
			else
				ShowEditorForSP();
		}
		private void ShowEditorForSP()
		{
			// Reset first so a null result leaves it empty rather than holding the previous
			// procedure, and no event is raised.
			SPText="";
			SqlDBHandler db=new SqlDBHandler(_server,selectedDatabase,_uid,_pwd);
			DataTable dt=db.GetSPText(selectedTable);
			if(dt==null)
				return;
			foreach(DataRow row in dt.Rows)
				SPText+=row[0].ToString();

			if(OnSPSelected!=null)
				OnSPSelected(tvDataBase, new EventArgs());

		}
		private void ShowEditorForTableView(bool isReadOnly)
		{
			frmTableEdit frmTable = new frmTableEdit();
			DataTable dt;
			SqlDBHandler db=new SqlDBHandler(_server,selectedDatabase,_uid,_pwd);
			
			try
			{
				// selectedTable is "[name]": the outer brackets are removed and each ']' doubled
				// so the name stays one bracketed identifier; "[a]b]" becomes "a]]b" and the query
				// reads from "[a]]b]".
				string tableName=selectedTable.Substring(1,selectedTable.Length-2).Replace("]","]]");
				dt=db.ExecDT("select * from ["+tableName+"]");
				// The bracketed name becomes the DataTable's name and also appears in the title
				// below.
				dt.TableName=selectedTable;
				frmTable.dgTable.DataSource=dt;
				frmTable.dgTable.ReadOnly=isReadOnly;
				// frmTableEdit splits this '@'-joined string back into four parts when it saves
				// grid changes.
				frmTable.Tag=_server+"@"+selectedDatabase+"@"+_uid+"@"+_pwd; //temporarily saving credentials

			}
			catch(Exception) {MessageBox.Show(db.ERR_MSG); return;}

			frmTable.Text="Table - "+selectedTable+": "+((isReadOnly==false)?"Edit mode":"View mode");
			// The form opens as an MDI child of the form hosting this control.
			frmTable.MdiParent=this.FindForm();
			frmTable.Show();			
		}
		#endregion
		private void tvDataBase_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			try
			{
				// For a leaf under a folder the grandparent is the database; selecting a server or
				// database node throws on the missing Parent, and the catch leaves the previous
				// selection unchanged.
				this.selectedDatabase=e.Node.Parent.Parent.Text;
				this.selectedTable="["+e.Node.Text+"]";
				// Edit is re-enabled on each selection and turned off only for views, so views
				// open only in view mode.
				mnuEdit.Enabled=true;
				if(e.Node.Parent.Text=="Views")
				{
					mnuEdit.Enabled=false;
					this.SELECTED_OBJECT="VIEW";
				}
				else if(e.Node.Parent.Text=="Stored Procedures")
					this.SELECTED_OBJECT="SP";
				else if(e.Node.Parent.Text=="Tables")
					this.SELECTED_OBJECT="TABLE";
			}
			catch(Exception)
			{
				return;
			}
		}

		private void mnuRefresh_Click(object sender, System.EventArgs e)
		{
			// An empty server skips a refresh before any connection is set.
			if(_server=="")
				return;
			
			//Refill the tree
			ClearTree();
			// Database names are read from master with the stored security mode, and each is
			// filled through the public FillTree, which stores the fields again with that
			// database.
			DataBase db = new DataBase();
			DataTable dt=_isTrusted?db.GetDatabases(_server,"master"):db.GetDatabases(_server,_uid,_pwd,"master");
			foreach(DataRow row in dt.Rows)
				FillTree(_server,row[0].ToString(),_uid,_pwd,_isTrusted);
			
		}		
	}
}
