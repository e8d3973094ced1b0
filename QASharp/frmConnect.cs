/*
 * A connection dialog. On Connect it asks for the server's list of databases through master, using
 * either Windows authentication or the typed login and password. It then clears the main window's
 * object browser, adds each listed database to it, reports the connection in the status bar and
 * closes. The click handler reads the MDI parent as frmQASharp, so the dialog only works as a
 * child of that window.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Data;
using System.Windows.Forms;

namespace QASharp
{
	/// <summary>
	/// Connects the object browser of the main window to a server.
	/// </summary>
	public class frmConnect : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblServer;
		private System.Windows.Forms.Label lblLogin;
		private System.Windows.Forms.Label lblPassword;
		public System.Windows.Forms.TextBox txtServer;
		public System.Windows.Forms.TextBox txtLogin;
		public System.Windows.Forms.TextBox txtPassword;
		public System.Windows.Forms.CheckBox chkTrusted;
		public System.Windows.Forms.Button btnConnect;
		private System.Windows.Forms.Button btnCancel;
		private System.ComponentModel.Container components = null;

		public frmConnect()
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
			this.lblServer = new System.Windows.Forms.Label();
			this.lblLogin = new System.Windows.Forms.Label();
			this.lblPassword = new System.Windows.Forms.Label();
			this.txtServer = new System.Windows.Forms.TextBox();
			this.txtLogin = new System.Windows.Forms.TextBox();
			this.txtPassword = new System.Windows.Forms.TextBox();
			this.chkTrusted = new System.Windows.Forms.CheckBox();
			this.btnConnect = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lblServer
			// 
			this.lblServer.Location = new System.Drawing.Point(8, 11);
			this.lblServer.Name = "lblServer";
			this.lblServer.Size = new System.Drawing.Size(72, 16);
			this.lblServer.TabIndex = 0;
			this.lblServer.Text = "&Server:";
			// 
			// txtServer
			// 
			this.txtServer.Location = new System.Drawing.Point(88, 8);
			this.txtServer.Name = "txtServer";
			this.txtServer.Size = new System.Drawing.Size(176, 20);
			this.txtServer.TabIndex = 1;
			this.txtServer.Text = "";
			// 
			// chkTrusted
			// 
			this.chkTrusted.Location = new System.Drawing.Point(88, 34);
			this.chkTrusted.Name = "chkTrusted";
			this.chkTrusted.Size = new System.Drawing.Size(176, 20);
			this.chkTrusted.TabIndex = 2;
			this.chkTrusted.Text = "&Windows authentication";
			// 
			// lblLogin
			// 
			this.lblLogin.Location = new System.Drawing.Point(8, 63);
			this.lblLogin.Name = "lblLogin";
			this.lblLogin.Size = new System.Drawing.Size(72, 16);
			this.lblLogin.TabIndex = 3;
			this.lblLogin.Text = "&Login:";
			// 
			// txtLogin
			// 
			this.txtLogin.Location = new System.Drawing.Point(88, 60);
			this.txtLogin.Name = "txtLogin";
			this.txtLogin.Size = new System.Drawing.Size(176, 20);
			this.txtLogin.TabIndex = 4;
			this.txtLogin.Text = "";
			// 
			// lblPassword
			// 
			this.lblPassword.Location = new System.Drawing.Point(8, 89);
			this.lblPassword.Name = "lblPassword";
			this.lblPassword.Size = new System.Drawing.Size(72, 16);
			this.lblPassword.TabIndex = 5;
			this.lblPassword.Text = "&Password:";
			// 
			// txtPassword
			// 
			this.txtPassword.Location = new System.Drawing.Point(88, 86);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.PasswordChar = '*';
			this.txtPassword.Size = new System.Drawing.Size(176, 20);
			this.txtPassword.TabIndex = 6;
			this.txtPassword.Text = "";
			// 
			// btnConnect
			// 
			this.btnConnect.Location = new System.Drawing.Point(108, 118);
			this.btnConnect.Name = "btnConnect";
			this.btnConnect.TabIndex = 7;
			this.btnConnect.Text = "&Connect";
			this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
			// 
			// btnCancel
			// 
			this.btnCancel.Location = new System.Drawing.Point(189, 118);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 8;
			this.btnCancel.Text = "C&ancel";
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// frmConnect
			// 
			this.AcceptButton = this.btnConnect;
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(272, 150);
			this.Controls.AddRange(new System.Windows.Forms.Control[] {
																		  this.lblServer,
																		  this.txtServer,
																		  this.chkTrusted,
																		  this.lblLogin,
																		  this.txtLogin,
																		  this.lblPassword,
																		  this.txtPassword,
																		  this.btnConnect,
																		  this.btnCancel});
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.Name = "frmConnect";
			this.Text = "Connect to SQL Server";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Reads the server's databases and shows each in the object browser of the main window.
		/// </summary>
		private void btnConnect_Click(object sender, System.EventArgs e)
		{
			// Persist gets the server and the authentication choice before the query runs, so both
			// stay set even when the connection then fails.
			Persist.Server = txtServer.Text;
			Persist.IsTrusted = chkTrusted.Checked;
			DataBase db = new DataBase();
			DataTable dt;
			// With Windows authentication no login or password is sent; either way the list is
			// asked of master.
			if (Persist.IsTrusted)
				dt = db.GetDatabases(Persist.Server, "master");
			else
				dt = db.GetDatabases(Persist.Server, txtLogin.Text, txtPassword.Text, "master");
			// A null table counts as a failed connection: the browser is left untouched and the
			// dialog stays open for another try.
			if (dt == null)
			{
				MessageBox.Show("Cannot connect to server \"" + Persist.Server + "\".", "Connect");
				return;
			}
			// This cast and the next line need the dialog to be an MDI child of frmQASharp; with
			// any other parent, or none, they throw.
			frmQASharp frm = (frmQASharp)this.MdiParent;
			frm.dataBaseTree1.ClearTree();
			foreach (DataRow row in dt.Rows)
				frm.dataBaseTree1.FillTree(Persist.Server, row[0].ToString(), txtLogin.Text, txtPassword.Text, Persist.IsTrusted);
			frm.sbMain.Panels[0].Text = "Connected to " + Persist.Server + ".";
			this.Close();
		}

		private void btnCancel_Click(object sender, System.EventArgs e)
		{
			this.Close();
		}
	}
}
