/*
 * Runs a query-writing form with a rich-text pad above a tabbed result area. Each edit recolours
 * the caret's line: the line is split at delimiters, and every token is searched from that line's
 * start, turning blue if it is in the keyword list and black otherwise. RenderGrid binds the first
 * table to the built-in grid and gives each later table its own new tab. A static counter tracks
 * how many results are shown, and ResetButtonIndex with DisposeTabPages returns the form to its
 * single tab. Ctrl+Space shows a fixed pick list just below the caret.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Data;

namespace QASharp
{
	/// <summary>
	/// Summary description for frmQueryWriter.
	/// </summary>
	public class frmQueryWriter : System.Windows.Forms.Form
	{    
		public  DBControls.FlickerFreeRichEditTextBox rtbQueryPad;

        private System.Windows.Forms.Panel pnlQuery;
		public System.Windows.Forms.DataGrid dgResult;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.Container components = null;
		private System.Windows.Forms.Splitter splitter1;
		private System.Windows.Forms.TabControl tabResult;
        private System.Windows.Forms.TabPage tabPage0;
        /// <summary>
        /// Static, so the result count is shared by every instance of this form, not kept per
        /// window.
        /// </summary>
        private static int buttonIndex = 0;
        
        /// <summary>
        /// Created here but added to the form in the constructor, after InitializeComponent, as a
        /// direct child of the form rather than of the pad.
        /// </summary>
        private System.Windows.Forms.ListBox lstIntellisense = new ListBox();
        // Keywords are inserted in this string array for
        // keyword highlighting. Append as required..
        private string[] keywords = {
                                        "select", "insert", "update", 
                                        "create", "delete", "where", 
                                        "group", "by", "rollup", "cube", "as", "inner", "join", 
                                        "right", "left", "into", "from", "go", "procedure",
                                        "function", "view", "top", "as", "count", "case"
                                    };

        private int BUTTON_LEFT_DELTA = 72;
        /// <summary>
        /// ResetButtonIndex copies this value back into BUTTON_LEFT_DELTA.
        /// </summary>
        private int BUTTON_LEFT_CONST = 72;
	

		public frmQueryWriter()
		{
			InitializeComponent();
            this.Controls.Add(lstIntellisense);
            lstIntellisense.KeyDown += new System.Windows.Forms.KeyEventHandler(this.lstIntellisense_KeyDown);
            lstIntellisense.SelectedIndexChanged += new System.EventHandler(this.lstIntellisense_SelectedIndexChanged);
            lstIntellisense.Items.Add("Customers");
            lstIntellisense.Items.Add("Orders");
            lstIntellisense.Visible = false;
        }
        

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

				#region Windows Form Designer generated code

				/// <summary>
				/// Required method for Designer support - do not modify
				/// the contents of this method with the code editor.
				/// </summary>
				private void InitializeComponent()
				{
					System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmQueryWriter));
					this.pnlQuery = new System.Windows.Forms.Panel();
					this.rtbQueryPad = new DBControls.FlickerFreeRichEditTextBox();
					this.dgResult = new System.Windows.Forms.DataGrid();
					this.splitter1 = new System.Windows.Forms.Splitter();
					this.tabResult = new System.Windows.Forms.TabControl();
					this.tabPage0 = new System.Windows.Forms.TabPage();
					this.pnlQuery.SuspendLayout();
					((System.ComponentModel.ISupportInitialize)(this.dgResult)).BeginInit();
					this.tabResult.SuspendLayout();
					this.tabPage0.SuspendLayout();
					this.SuspendLayout();
					// 
					// pnlQuery
					// 
					this.pnlQuery.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
						| System.Windows.Forms.AnchorStyles.Left) 
						| System.Windows.Forms.AnchorStyles.Right)));
					this.pnlQuery.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
					this.pnlQuery.Controls.AddRange(new System.Windows.Forms.Control[] {
																						   this.rtbQueryPad});
					this.pnlQuery.Name = "pnlQuery";
					this.pnlQuery.Size = new System.Drawing.Size(768, 296);
					this.pnlQuery.TabIndex = 0;
					// 
					// rtbQueryPad
					// 
					this.rtbQueryPad.AcceptsTab = true;
					this.rtbQueryPad.Dock = System.Windows.Forms.DockStyle.Fill;
					this.rtbQueryPad.Name = "rtbQueryPad";
					this.rtbQueryPad.Size = new System.Drawing.Size(764, 292);
					this.rtbQueryPad.TabIndex = 2;
					this.rtbQueryPad.Text = "";
					this.rtbQueryPad.TextChanged += new System.EventHandler(this.rtbQueryPad_TextChanged);
					// 
					// dgResult
					// 
					this.dgResult.DataMember = "";
					this.dgResult.Dock = System.Windows.Forms.DockStyle.Fill;
					this.dgResult.HeaderForeColor = System.Drawing.SystemColors.ControlText;
					this.dgResult.Name = "dgResult";
					this.dgResult.Size = new System.Drawing.Size(760, 230);
					this.dgResult.TabIndex = 6;
					// 
					// splitter1
					// 
					this.splitter1.Dock = System.Windows.Forms.DockStyle.Bottom;
					this.splitter1.Location = new System.Drawing.Point(0, 562);
					this.splitter1.Name = "splitter1";
					this.splitter1.Size = new System.Drawing.Size(768, 3);
					this.splitter1.TabIndex = 7;
					this.splitter1.TabStop = false;
					// 
					// tabResult
					// 
					this.tabResult.Controls.AddRange(new System.Windows.Forms.Control[] {
																							this.tabPage0});
					this.tabResult.Dock = System.Windows.Forms.DockStyle.Bottom;
					this.tabResult.Location = new System.Drawing.Point(0, 306);
					this.tabResult.Name = "tabResult";
					this.tabResult.SelectedIndex = 0;
					this.tabResult.Size = new System.Drawing.Size(768, 256);
					this.tabResult.TabIndex = 1;
					// 
					// tabPage0
					// 
					this.tabPage0.Controls.AddRange(new System.Windows.Forms.Control[] {
																						   this.dgResult});
					this.tabPage0.Location = new System.Drawing.Point(4, 22);
					this.tabPage0.Name = "tabPage0";
					this.tabPage0.Size = new System.Drawing.Size(760, 230);
					this.tabPage0.TabIndex = 0;
					this.tabPage0.Text = "Result 0";
					// 
					// frmQueryWriter
					// 
					this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
					this.ClientSize = new System.Drawing.Size(768, 565);
					this.Controls.AddRange(new System.Windows.Forms.Control[] {
																				  this.tabResult,
																				  this.splitter1,
																				  this.pnlQuery});
					this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
					this.KeyPreview = true;
					this.Name = "frmQueryWriter";
					this.Text = "Query Writer";
					this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
					this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.frmQueryWriter_KeyDown);
					this.Load += new System.EventHandler(this.frmQueryWriter_Load);
					this.pnlQuery.ResumeLayout(false);
					((System.ComponentModel.ISupportInitialize)(this.dgResult)).EndInit();
					this.tabResult.ResumeLayout(false);
					this.tabPage0.ResumeLayout(false);
					this.ResumeLayout(false);

				}
				#endregion

        /// <summary>
        /// The first call after a reset (buttonIndex 0) binds dgResult in tabPage0. Later calls add
        /// a tab, so the third call (buttonIndex 2) makes tab "Result 2" named "tabPages2" holding
        /// grid "dgResult2".
        /// </summary>
        public void RenderGrid(DataTable dt)
        {
            if(buttonIndex == 0)
            {
                dgResult.DataSource = dt;
                buttonIndex++;
                return;
            }

            // The tab must be added before CreateGridInTabControl, which places its grid on
            // whichever tab page is last.
            this.tabResult.Controls.Add(new TabPage("Result "+ buttonIndex.ToString()));
            this.tabResult.TabPages[this.tabResult.TabPages.Count-1].Name = "tabPages" + buttonIndex.ToString();
            this.CreateGridInTabControl(dt, "dgResult"+ buttonIndex.ToString());

            buttonIndex++;
        }


        /// <summary>
        /// The new grid copies dgResult's position, size, anchor and Fill docking, so it fills its
        /// tab the way the first grid fills tabPage0.
        /// </summary>
        public void CreateGridInTabControl(DataTable dt, string gridName)
        {
            DataGrid dataGrid = new DataGrid();
            dataGrid.Name = gridName;
            dataGrid.DataSource = dt;
            dataGrid.Top = this.dgResult.Top;
            dataGrid.Left = this.dgResult.Left;
            dataGrid.Anchor = this.dgResult.Anchor;
            dataGrid.Dock = this.dgResult.Dock;
            dataGrid.Width = this.dgResult.Width;
            dataGrid.Height = this.dgResult.Height;

            this.tabResult.TabPages[this.tabResult.TabPages.Count-1].Controls.Add(dataGrid);
        }

        /// <summary>
        /// Removes no tabs; unless DisposeTabPages is also called, the next round of results adds
        /// tabs beside the old ones and reuses their names.
        /// </summary>
        public void ResetButtonIndex()
        {
            buttonIndex = 0;
            BUTTON_LEFT_DELTA = BUTTON_LEFT_CONST;
        }

        private void btnTable0_Click(object sender, System.EventArgs e)
        {
            MessageBox.Show(((Button)sender).Tag.ToString());
            // GetControl only scans the form's direct children, and the lookup uses the button's
            // Tag text as the grid name.
            DataGrid dg = (DataGrid)GetControl( ((Button)sender).Tag.ToString() );
            if ( dg == null ) return;

            dg.BringToFront();
        }

        public void DisposeTabPages()
        {
            // Iterates over a copy so that removing pages does not disturb the enumeration; only
            // the designer tab "tabPage0" survives.
            foreach (TabPage tp in new System.Collections.ArrayList(this.tabResult.TabPages))
            {
                if( tp.Name != "tabPage0")
                    this.tabResult.TabPages.Remove(tp);
            }
        }

        private Control GetControl(string controlName)
        {
            foreach(Control control in this.Controls)
            {
                // Matches on the exact runtime type name, so a class derived from DataGrid under
                // another name is never returned; the first match wins, and null means none.
                if(control != null && control.GetType().Name == "DataGrid" && control.Name == controlName)
                {
                    return control;
                }
            }
            return null;
        }

        private void frmQueryWriter_Load(object sender, System.EventArgs e)
        {
        }

        private void rtbQueryPad_TextChanged(object sender, System.EventArgs e)
        {
            // The capturing group makes Split keep each delimiter as its own element, and
            // whitespace elements are skipped below.
            Regex delimiterRgx = new Regex("([ \\t{}();])");
            if(this.rtbQueryPad.Text.Trim() == "") return;
            // Line index of the caret, used to pick the line text and the offset where searching
            // starts.
            int lineNo = this.rtbQueryPad.GetLineFromCharIndex(rtbQueryPad.SelectionStart);
            try
            {
                string str = this.rtbQueryPad.Lines[lineNo];
                // Ok...This is just a cumbersome way to calc the length of the preceding lines,
                // each with its line break
                int lineLength = 0;
                for(int i=0; i<lineNo;++i)
                {lineLength += this.rtbQueryPad.Lines[i].Length + 1;}

                // For example, "select * from t" splits into "select", " ", "*", " ", "from", " ",
                // "t".
                string[] stringArray = delimiterRgx.Split(str);

                foreach(string tmpStr in stringArray)
                {
                    if(tmpStr.Trim() != string.Empty)
                    {   
                        // Searching runs from the start of the caret line to the end of the text,
                        // so whole-word matches on later lines are recoloured too.
                        if(IsKeyWord(tmpStr))
                            this.FindAndHighlight(tmpStr, Color.Blue, false, true, lineLength);
                        else
                            this.FindAndHighlight(tmpStr, Color.Black, false, true, lineLength);
                    }
                }

            }
            catch(Exception ex)
            {
                // Errors, such as the caret line falling outside Lines, are only written to the
                // console, and the typed text is kept.
                Console.WriteLine( ex.Message );
            }

        }  
        /* Determines whether a given string is a keyword or not
         * */
        private bool IsKeyWord(string input)
        {
            // Comparison is trimmed and case-insensitive, so "SELECT " counts as a keyword.
            for( int i = 0 ;  i < keywords.Length ; i++ )
            {
                if( input.Trim().ToLower() == keywords[i].ToLower() )
                {
                    return true;
                }
            }		

            return false;
        }
        /* Highlights the given text in the given color
         * and position in rich text box
         * */
        private void FindAndHighlight(string SearchText, Color HighlightColor, bool MatchCase, bool WholeWords, int startPos)
        {
            int idx = 0;
            int pos, len;

            // The caret is saved because each match gets selected and the selection must be put
            // back afterwards.
            int tmpPos = this.rtbQueryPad.SelectionStart;

            if( SearchText == string.Empty )
                return;

            RichTextBoxFinds mc;
            if(MatchCase && WholeWords!=false)mc = RichTextBoxFinds.MatchCase | RichTextBoxFinds.WholeWord;
            else if(MatchCase)mc = RichTextBoxFinds.MatchCase;
            else if(WholeWords)mc = RichTextBoxFinds.WholeWord;
            else mc = RichTextBoxFinds.None;

            len = SearchText.Length;
            // This static flag is held false while selections move and set back to true just
            // before Refresh.
            DBControls.FlickerFreeRichEditTextBox._Paint = false;
            idx = startPos;	

            do
            {
                try
                {
                    // Each match that Find returns is selected, so setting SelectionColor here
                    // colours only that match; the search then resumes len characters further on,
                    // until Find returns -1 or throws.
                    pos = this.rtbQueryPad.Find(SearchText, idx, mc);

                    if(pos > -1)
                    {
                        this.rtbQueryPad.Select(pos, len);
                        this.rtbQueryPad.SelectionColor = HighlightColor; 
                    }
                    idx+= len;
                }
                catch(Exception )
                {
                    pos = -1;
                }
            }while(pos > -1);

            // Collapsing the selection at the saved caret and setting black keeps newly typed text
            // from taking the last highlight colour.
            this.rtbQueryPad.SelectionStart = tmpPos;
            this.rtbQueryPad.SelectionLength = 0;
            this.rtbQueryPad.SelectionColor = Color.Black;
            DBControls.FlickerFreeRichEditTextBox._Paint = true;
            this.rtbQueryPad.Refresh();
        }
        private void ShowIntellisense()
        {
            // Takes the caret position in the pad's client coordinates and moves it 4 px right and
            // one rounded-up font height plus 2 px down; a 13.8 px font puts the list 16 px below
            // the caret.
            Point pt = this.rtbQueryPad.GetPositionFromCharIndex(this.rtbQueryPad.SelectionStart);

            pt.X += 4;
            pt.Y +=  (int)Math.Ceiling(this.rtbQueryPad.Font.GetHeight()) + 2;

            this.lstIntellisense.Location = pt;
            this.lstIntellisense.BringToFront();
            this.lstIntellisense.Show();

        }
        #region Intellisense events

        private void frmQueryWriter_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Ctrl+Space opens the pick list at the caret.
            if (e.Control && e.KeyCode == Keys.Space)
            {
                ShowIntellisense();
                e.Handled = true;
            }
        }

        private void lstIntellisense_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // Focus returns to the pad so keystrokes keep going to the query text.
            this.rtbQueryPad.Focus(); 
        }

        private void lstIntellisense_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.rtbQueryPad.Focus(); 
        }

        #endregion

	}
}
