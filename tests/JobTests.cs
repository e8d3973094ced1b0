/*
 * Drives the program's main window end to end with xunit. The tests run against the server named
 * in the StandIn settings and sit in the "StandIn" collection, so they never run in parallel with
 * other tests of that collection. Each test starts its own main window and makes its tables,
 * procedures or files through the program's query pad or menus. It then checks window state, or
 * reads the data back directly with SqlDBHandler. Work lands in master unless a test picks another
 * database, so each test uses table names of its own.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DataLayer;
using DBControls;
using Xunit;

namespace QASharp.Tests
{
	/// <summary>One test a job of the main window, each on data it makes through the program.</summary>
	[Collection("StandIn")]
	public class JobTests
	{
		/// <summary>
		/// Reads bypass the UI, so a check sees what really reached the server.
		/// </summary>
		private static SqlDBHandler Handler(string database)
		{
			return new SqlDBHandler(StandIn.Setting("server"), database, StandIn.Setting("uid"), StandIn.Setting("pwd"));
		}

		private static TreeView Tree(frmQASharp main)
		{
			return Ui.Field<TreeView>(main.dataBaseTree1, "tvDataBase");
		}

		/// <summary>The node of an object in folder 0 (tables), 1 (views) or 2 (procedures) of master.</summary>
		private static TreeNode Node(frmQASharp main, int folder, string name)
		{
			// Nodes[0] is the first server branch, and master is found by its text.
			TreeNode master = Tree(main).Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "master");
			// Gives null when the object is not yet in the tree, which the refresh test relies on.
			return master.Nodes[folder].Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == name);
		}

		/// <summary>Selects the object in the tree and chooses View or Edit on it.</summary>
		private static Form Open(frmQASharp main, int folder, string name, string menuItem)
		{
			// The refresh comes first so that objects the test has just created are in the tree
			// before one is selected.
			Ui.Click(main.dataBaseTree1, "mnuRefresh");
			Tree(main).SelectedNode = Node(main, folder, name);
			Ui.Click(main.dataBaseTree1, menuItem);
			// The View or Edit window that opened is expected to be the active child.
			return main.ActiveMdiChild;
		}

		[Fact]
		public void StartListsTheDatabasesAndFillsTheObjectBrowser()
		{
			using (frmQASharp main = Ui.Start())
			{
				Assert.Equal("master", main.cmbDatabase.Text);
				Assert.Equal("", ((frmQueryWriter)main.ActiveMdiChild).rtbQueryPad.Text);
				TreeNode server = Tree(main).Nodes[0];
				Assert.Equal(StandIn.Setting("server"), server.Text);
				TreeNode master = server.Nodes.Cast<TreeNode>().First(n => n.Text == "master");
				Assert.Equal(new[] { "Tables", "Views", "Stored Procedures" }, master.Nodes.Cast<TreeNode>().Select(n => n.Text));
			}
		}

		[Fact]
		public void QueriesRunOnTheDatabasePickedInTheBox()
		{
			using (frmQASharp main = Ui.Start())
				Ui.Execute(main, "create database shop");
			using (frmQASharp main = Ui.Start())
			{
				main.cmbDatabase.SelectedIndex = main.cmbDatabase.FindStringExact("shop");
				Ui.Execute(main, "create table basket (id int primary key)");
			}
			// The table exists in shop only; master gives null, which ExecDT returns when the
			// query fails.
			Assert.NotNull(Handler("shop").ExecDT("select * from basket"));
			Assert.Null(Handler("master").ExecDT("select * from basket"));
		}

		[Fact]
		public void ExecuteShowsEachResultInItsTabAndClearsThemOnTheNextRun()
		{
			using (frmQASharp main = Ui.Start())
			{
				// Both "go" and "GO" split the text into three batches, and each batch gets its
				// own tab, numbered from 0.
				frmQueryWriter pad = Ui.Execute(main, "create table fruit (id int primary key, name varchar(20))\ngo\n"
					+ "insert into fruit values (1, 'apple'); insert into fruit values (2, 'pear')\nGO\nselect name from fruit order by id");
				Assert.Equal("Query batch completed.", main.sbMain.Panels[0].Text);
				Assert.Equal(new[] { "Result 0", "Result 1", "Result 2" }, Ui.Tabs(pad).TabPages.Cast<TabPage>().Select(t => t.Text));
				DataTable names = (DataTable)((DataGrid)Ui.Tabs(pad).TabPages[2].Controls[0]).DataSource;
				Assert.Equal(new object[] { "apple", "pear" }, names.Rows.Cast<DataRow>().Select(r => r[0]));

				// A second run replaces the three tabs with one. The count is expected as long
				// (2L), the type the column arrives with.
				Ui.Execute(main, "select count(*) from fruit");
				Assert.Equal("Result 0", Ui.Tabs(pad).TabPages.Cast<TabPage>().Single().Text);
				Assert.Equal(2L, ((DataTable)pad.dgResult.DataSource).Rows[0][0]);

				// F5 in the Connect window runs nothing.
				Ui.Click(main, "mnuFileConnect");
				// The handler is called directly while the Connect window is active; the earlier
				// result must be unchanged.
				Ui.Call(main, "frmQASharp_KeyDown", main, new KeyEventArgs(Keys.F5));
				Assert.Equal(2L, ((DataTable)pad.dgResult.DataSource).Rows[0][0]);
			}
		}

		[Fact]
		public void ShowErrorsGivesTheErrorsOfTheLastRun()
		{
			using (frmQASharp main = Ui.Start())
			{
				// Before any run, Show Errors reports none.
				Assert.Equal("No Errors.", Ui.MessageOf(() => Ui.Click(main, "mnuHelpShowErrors")));
				// The first batch fails and the second succeeds, so the status shows errors and
				// the message carries SQLite's text.
				Ui.Execute(main, "select * from nosuch\ngo\nselect 1");
				Assert.Equal("Query batch completed with errors.", main.sbMain.Panels[0].Text);
				Assert.Contains("no such table: nosuch", Ui.MessageOf(() => Ui.Click(main, "mnuHelpShowErrors")));

				// A clean run clears the errors of the earlier run.
				Ui.Execute(main, "select 1");
				Assert.Equal("No Errors.", Ui.MessageOf(() => Ui.Click(main, "mnuHelpShowErrors")));
			}
		}

		[Fact]
		public void NewOpensAnEmptyQueryWindow()
		{
			using (frmQASharp main = Ui.Start())
			{
				Ui.Click(main, "mnuFileNew");
				Ui.Call(main, "toolBar1_ButtonClick", main, new ToolBarButtonClickEventArgs(Ui.Field<ToolBarButton>(main, "tbNew")));
				Application.DoEvents();
				// Three empty pads: the one open at start, plus one from the menu and one from the
				// toolbar button.
				Assert.Equal(3, main.MdiChildren.OfType<frmQueryWriter>().Count(w => w.rtbQueryPad.Text == ""));
			}
		}

		[Fact]
		public void OpenAndSaveReadAndWriteTheQueryFile()
		{
			// A unique temporary name keeps runs from sharing a file.
			string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sql");
			File.WriteAllText(path, "select 1");
			using (frmQASharp main = Ui.Start())
			{
				Ui.ChooseFile(Ui.Field<OpenFileDialog>(main, "openFD"), path, () => Ui.Click(main, "mnuFileOpen"));
				frmQueryWriter pad = (frmQueryWriter)main.ActiveMdiChild;
				// An opened file's window takes the file's path as its title.
				Assert.Equal(path, pad.Text);
				Assert.Equal("select 1", pad.rtbQueryPad.Text);

				pad.rtbQueryPad.Text = "select 2";
				Ui.Click(main, "mnuFileSave");
				Assert.Equal("select 2", File.ReadAllText(path));

				string newPath = Path.ChangeExtension(path, ".new.sql");
				Ui.Click(main, "mnuFileNew");
				((frmQueryWriter)main.ActiveMdiChild).rtbQueryPad.Text = "select 3";
				// A new pad has no path yet, so Save goes through the save dialog and then
				// retitles the window with the chosen path.
				Ui.ChooseFile(Ui.Field<SaveFileDialog>(main, "saveFD"), newPath, () => Ui.Click(main, "mnuFileSave"));
				Assert.Equal("select 3", File.ReadAllText(newPath));
				Assert.Equal(newPath, main.ActiveMdiChild.Text);

				// Save in the Connect window writes nothing.
				Ui.Click(main, "mnuFileConnect");
				// Nothing is asserted here beyond Save returning without failure.
				Ui.Click(main, "mnuFileSave");
			}
		}

		[Fact]
		public void PrintPreviewAndPrintPageTheQueryToThePrinter()
		{
			string pdfs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");
			// Starting one second early keeps a file stamped in the same second as the start from
			// being missed.
			DateTime start = DateTime.Now.AddSeconds(-1);
			using (frmQASharp main = Ui.Start())
			{
				((frmQueryWriter)main.ActiveMdiChild).rtbQueryPad.Text = string.Join("\n", Enumerable.Range(1, 80).Select(i => "select " + i + " as printed_line"));
				Ui.Answer(() => Ui.Click(main, "mnuPrintSettings"), dialog => dialog.AcceptButton.PerformClick());
				Ui.Answer(() => Ui.Click(main, "mnuFilePrintPreview"), dialog => dialog.Close());
				// Printing again from the preview has both pages of the text.
				PrintDocument document = Ui.Field<PrintDocument>(main, "pdQuery");
				// A PreviewPrintController renders pages in memory, so this second print counts
				// pages without sending anything to the printer.
				PreviewPrintController again = new PreviewPrintController();
				document.PrintController = again;
				document.Print();
				Assert.Equal(2, again.GetPreviewPageInfo().Length);
				Ui.Answer(() => Ui.Click(main, "mnuFilePrint"), dialog => dialog.AcceptButton.PerformClick());

				// Print and Print Preview in the Connect window print nothing.
				Ui.Click(main, "mnuFileConnect");
				Ui.Click(main, "mnuFilePrintPreview");
				Ui.Click(main, "mnuFilePrint");
			}
			// cups-pdf writes the job a moment later; the preview must not have printed one.
			string[] printed = new string[0];
			// Polls every 500 ms, at most 60 times, so about 30 seconds in all, for the first new
			// PDF.
			for (int i = 0; i < 60 && printed.Length == 0; i++, Thread.Sleep(500))
				printed = Directory.Exists(pdfs) ? Directory.GetFiles(pdfs, "*.pdf").Where(f => File.GetLastWriteTime(f) > start).ToArray() : printed;
			// The extra wait lets any second job arrive; exactly one new PDF must remain, the one
			// from mnuFilePrint.
			Thread.Sleep(2000);
			Assert.Single(Directory.GetFiles(pdfs, "*.pdf"), f => File.GetLastWriteTime(f) > start);
			// The "-" argument makes pdftotext write the text to standard output.
			ProcessStartInfo pdftotext = new ProcessStartInfo("pdftotext", "\"" + printed[0] + "\" -");
			pdftotext.UseShellExecute = false;
			pdftotext.RedirectStandardOutput = true;
			string text = Process.Start(pdftotext).StandardOutput.ReadToEnd();
			Assert.Contains("select 1 as printed_line", text);
			Assert.Contains("select 80 as printed_line", text);
			// pdftotext ends each page with a form feed; trimming the last ones and still finding
			// one shows at least two pages. For example, two pages give "…\f…\f", which trims to
			// "…\f…".
			Assert.Contains("\f", text.TrimEnd('\f'));
		}

		[Fact]
		public void ConnectShowsTheServersDatabasesInTheObjectBrowser()
		{
			using (frmQASharp main = Ui.Start())
			{
				Ui.Execute(main, "create table guest (id int)");
				// The tree is emptied first, so any server branch after this must come from
				// Connect.
				Tree(main).Nodes.Clear();
				Ui.Click(main, "mnuFileConnect");
				frmConnect connect = main.MdiChildren.OfType<frmConnect>().Single();
				connect.txtServer.Text = StandIn.Setting("server");
				connect.txtLogin.Text = StandIn.Setting("uid");
				connect.txtPassword.Text = StandIn.Setting("pwd");
				connect.btnConnect.PerformClick();
				Application.DoEvents();
				Assert.Equal(StandIn.Setting("server"), Persist.Server);
				// A login and password were typed and the Windows authentication box was left
				// clear, so the connection is not trusted.
				Assert.False(Persist.IsTrusted);
				Assert.Equal("Connected to " + StandIn.Setting("server") + ".", main.sbMain.Panels[0].Text);
				// Close on a form shown without ShowDialog disposes it.
				Assert.True(connect.IsDisposed);
				Assert.Contains("master", Tree(main).Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));

				// The same server under a second name, filled twice, gets its own branch once.
				string other = "localhost," + StandIn.Setting("server").Split(',')[1];
				// The server setting has the form host,port; "localhost," plus the same port names
				// the same server another way. Filling it twice must still give a single second
				// branch.
				for (int fill = 0; fill < 2; fill++)
					main.dataBaseTree1.FillTree(other, "master", StandIn.Setting("uid"), StandIn.Setting("pwd"), false);
				Assert.Equal(new[] { StandIn.Setting("server"), other }, Tree(main).Nodes.Cast<TreeNode>().Select(n => n.Text));
				string[][] tables = Tree(main).Nodes.Cast<TreeNode>().Select(s => s.Nodes["master"].Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text).ToArray()).ToArray();
				Assert.Contains("guest", tables[1]);
				// Both branches list the same tables, including guest, because they name one
				// server.
				Assert.Equal(tables[0], tables[1]);
			}
		}

		[Fact]
		public void ViewShowsATablesRowsReadOnly()
		{
			using (frmQASharp main = Ui.Start())
			{
				Ui.Execute(main, "create table colour (id int primary key, name varchar(20))\ngo\ninsert into colour values (1, 'red'); insert into colour values (2, 'blue')");
				frmTableEdit view = (frmTableEdit)Open(main, 0, "colour", "mnuOpen");
				Assert.True(view.dgTable.ReadOnly);
				Assert.Equal("Table - [colour]: View mode", view.Text);
				Assert.Equal(new object[] { "red", "blue" }, ((DataTable)view.dgTable.DataSource).Rows.Cast<DataRow>().Select(r => r["name"]));
			}
		}

		[Fact]
		public void EditWritesChangedAddedAndDeletedRowsBackWhenTheGridIsLeft()
		{
			using (frmQASharp main = Ui.Start())
			{
				Ui.Execute(main, "create table tool (id int primary key, name varchar(20))\ngo\ninsert into tool values (1, 'saw'); insert into tool values (2, 'drill')");
				frmQueryWriter pad = (frmQueryWriter)main.ActiveMdiChild;
				frmTableEdit edit = (frmTableEdit)Open(main, 0, "tool", "mnuEdit");
				Assert.False(edit.dgTable.ReadOnly);
				DataTable rows = (DataTable)edit.dgTable.DataSource;
				rows.Rows[0]["name"] = "hammer";
				rows.Rows[1].Delete();
				// The id is given as long (3L), matching the type the table's integer column
				// arrives with.
				rows.Rows.Add(3L, "file");
				// Focusing the grid and then moving focus to the query pad leaves the grid, which
				// is what the test expects to write the rows back.
				edit.dgTable.Focus();
				Application.DoEvents();
				pad.Activate();
				pad.rtbQueryPad.Focus();
				Application.DoEvents();
			}
			DataTable now = Handler("master").ExecDT("select id, name from tool order by id");
			// Row 1 was renamed, row 2 deleted and row 3 added, so 1 hammer and 3 file remain.
			Assert.Equal(new[] { "1 hammer", "3 file" }, now.Rows.Cast<DataRow>().Select(r => r[0] + " " + r[1]));
		}

		[Fact]
		public void ViewOnAStoredProcedureOpensItsTextInANewQueryWindow()
		{
			using (frmQASharp main = Ui.Start())
			{
				string text = "create procedure list_tools as\nselect * from sqlite_master\nwhere type = 'table'";
				Ui.Execute(main, text);
				frmQueryWriter pad = (frmQueryWriter)Open(main, 2, "list_tools", "mnuOpen");
				// Line breaks in the pad are turned back into \n before comparing with the text
				// that was run.
				Assert.Equal(text, pad.rtbQueryPad.Text.Replace("\r\n", "\n"));
			}
		}

		[Fact]
		public void RefreshReloadsTheTreeFromTheServer()
		{
			// Refresh before any connection is set does nothing.
			using (DataBaseTree unset = new DataBaseTree())
			{
				// A DataBaseTree that was never filled has no server to reload from, so its tree
				// stays empty.
				Ui.Click(unset, "mnuRefresh");
				Assert.Empty(Ui.Field<TreeView>(unset, "tvDataBase").Nodes);
			}
			using (frmQASharp main = Ui.Start())
			{
				Ui.Execute(main, "create table fresh (id int)\ngo\ncreate view fresh_view as select id from fresh");
				// The tree does not show the new table until it is refreshed.
				Assert.Null(Node(main, 0, "fresh"));
				Ui.Click(main.dataBaseTree1, "mnuRefresh");
				Assert.NotNull(Node(main, 0, "fresh"));
				Assert.NotNull(Node(main, 1, "fresh_view"));

				// RefreshTree reloads the tables of the last database filled into its Tables folder.
				DataBaseTree tree = main.dataBaseTree1;
				// Filling and then clearing leaves the tree empty, so the Edit below only works if
				// RefreshTree rebuilt master's folders.
				tree.FillTree(StandIn.Setting("server"), "master", StandIn.Setting("uid"), StandIn.Setting("pwd"), false);
				tree.ClearTree();
				tree.RefreshTree();
				Tree(main).SelectedNode = Node(main, 0, "fresh");
				Ui.Click(tree, "mnuEdit");
				Assert.Equal("Table - [fresh]: Edit mode", main.ActiveMdiChild.Text);
			}
		}

		[Fact]
		public void ShowHideTogglesTheObjectBrowser()
		{
			using (frmQASharp main = Ui.Start())
			{
				// pnlServer is the panel holding the object browser.
				Panel browser = Ui.Field<Panel>(main, "pnlServer");
				Ui.Click(main, "mnuToolsOBShowHide");
				Assert.False(browser.Visible);
				Ui.Click(main, "mnuToolsOBShowHide");
				Assert.True(browser.Visible);
			}
		}

		[Fact]
		public void KeywordsOfTheLineBeingTypedTurnBlue()
		{
			using (frmQASharp main = Ui.Start())
			{
				RichTextBox pad = ((frmQueryWriter)main.ActiveMdiChild).rtbQueryPad;
				pad.Text = "select name\nfrom fruit";
				pad.SelectionStart = pad.TextLength;
				// Typing " where" at the end edits the line "from fruit where"; its keywords turn
				// blue and the table name stays black.
				pad.SelectedText = " where";
				Func<string, Color> colour = word => { pad.Select(pad.Text.LastIndexOf(word), word.Length); return pad.SelectionColor; };
				Assert.Equal(Color.Blue.ToArgb(), colour("from").ToArgb());
				Assert.Equal(Color.Black.ToArgb(), colour("fruit").ToArgb());
				Assert.Equal(Color.Blue.ToArgb(), colour("where").ToArgb());
			}
		}

		[Fact]
		public void CtrlSpaceShowsThePickListAtTheCaret()
		{
			using (frmQASharp main = Ui.Start())
			{
				frmQueryWriter pad = (frmQueryWriter)main.ActiveMdiChild;
				pad.rtbQueryPad.Text = "select * from ";
				pad.rtbQueryPad.SelectionStart = pad.rtbQueryPad.TextLength;
				// The KeyDown handler is called with Ctrl+Space while the caret is after "from ".
				Ui.Call(pad, "frmQueryWriter_KeyDown", pad, new KeyEventArgs(Keys.Control | Keys.Space));
				ListBox list = Ui.Field<ListBox>(pad, "lstIntellisense");
				Assert.True(list.Visible);
				Point caret = pad.rtbQueryPad.GetPositionFromCharIndex(pad.rtbQueryPad.SelectionStart);
				// The list sits 4 pixels right of the caret and below its line.
				Assert.Equal(caret.X + 4, list.Left);
				Assert.True(list.Top > caret.Y);
			}
		}

		[Fact]
		public void WindowMenuListsTheWindowsAndAboutGivesTheVersion()
		{
			using (frmQASharp main = Ui.Start())
			{
				Ui.Click(main, "mnuFileNew");
				main.ActiveMdiChild.Text = "Second query";
				MenuItem window = Ui.Field<MenuItem>(main, "mnuWindow");
				// Mono lists the windows when it draws the menu.
				Ui.Call(window, "PopulateWindowMenu");
				Assert.Contains(window.MenuItems.Cast<MenuItem>(), m => m.Text.EndsWith("Second query"));
				// About shows the program's name and version as its message.
				Assert.Equal("QASharp V1.3", Ui.MessageOf(() => Ui.Click(main, "mnuHelpAbout")));
			}
		}
	}
}
