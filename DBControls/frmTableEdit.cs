/*
 * Shows a DataTable in a grid and writes its changes back when the grid is validated. DataBaseTree
 * sets the grid's source and a Tag of server, database, user and password joined by '@'; Connect
 * splits that Tag to build the SqlDBHandler that UpdateDT uses.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using DataLayer;

namespace DBControls
{
	/// <summary>
	/// Summary description for frmTableEdit.
	/// </summary>
	public class frmTableEdit : System.Windows.Forms.Form
	{
		/// <summary>
		/// Public so the opener can set DataSource and ReadOnly.
		/// </summary>
		public System.Windows.Forms.DataGrid dgTable;
		private System.ComponentModel.Container components = null;

		public frmTableEdit()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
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
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmTableEdit));
			this.dgTable = new System.Windows.Forms.DataGrid();
			((System.ComponentModel.ISupportInitialize)(this.dgTable)).BeginInit();
			this.SuspendLayout();
			// 
			// dgTable
			// 
			this.dgTable.DataMember = "";
			this.dgTable.Dock = System.Windows.Forms.DockStyle.Fill;
			this.dgTable.HeaderForeColor = System.Drawing.SystemColors.ControlText;
			this.dgTable.Name = "dgTable";
			this.dgTable.Size = new System.Drawing.Size(584, 421);
			this.dgTable.TabIndex = 0;
			this.dgTable.Validated += new System.EventHandler(this.dgTable_Validated);
			// 
			// frmTableEdit
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(584, 421);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {this.dgTable});
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "frmTableEdit";
			this.Text = "Query";
			((System.ComponentModel.ISupportInitialize)(this.dgTable)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		private void dgTable_Validated(object sender, System.EventArgs e)
		{
			SqlDBHandler db=Connect();
			// DataSource is the DataTable set by DataBaseTree, so its edited rows are what get
			// saved.
			db.UpdateDT((System.Data.DataTable)dgTable.DataSource);
		}
		private SqlDBHandler Connect()
		{
			// A limit of 4 keeps any '@' after the third one in the password: "s@d@u@p@x" gives
			// password "p@x".
			string[] parts=this.Tag.ToString().Split(new char[]{'@'},4);
			string server=parts[0],database=parts[1],uid=parts[2],pwd=parts[3];
			return new SqlDBHandler(server,database,uid,pwd);
		}
	}
}
