using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QASharp.Tests
{
	/// <summary>The rules and error paths that the jobs rest on.</summary>
	[Collection("StandIn")]
	public class RuleTests
	{
		[Fact]
		public void TheQueryIsSplitOnTheWordGoAndEachBatchRuns()
		{
			using (frmQASharp main = Ui.Start())
			{
				// Upper-case GO also splits the query, but goto inside a line does not, so there
				// are three batches; the failing middle one yields no tab.
				frmQueryWriter pad = Ui.Execute(main, "select 'goto' as word\ngo\nselect * from missing\nGO\nselect 2 as two\ngo\n");
				TabControl tabs = Ui.Tabs(pad);
				Assert.Equal(new[] { "Result 0", "Result 1" }, tabs.TabPages.Cast<TabPage>().Select(t => t.Text));
				Assert.Equal("goto", ((DataTable)pad.dgResult.DataSource).Rows[0][0]);
				// The second tab holds the third batch's grid.
				Assert.Equal(2L, ((DataTable)((DataGrid)tabs.TabPages[1].Controls[0]).DataSource).Rows[0][0]);
				Assert.Equal("Query batch completed with errors.", main.sbMain.Panels[0].Text);
			}
		}

		[Fact]
		public void ConnectKeepsItsWindowOpenWhenTheServerRefuses()
		{
			using (frmQASharp main = Ui.Start())
			{
				Ui.Click(main, "mnuFileConnect");
				frmConnect connect = main.MdiChildren.OfType<frmConnect>().Single();
				// These are a wrong password, an unreachable port and an empty server name.
				string[][] refused = {
					new[] { StandIn.Setting("server"), StandIn.Setting("uid"), "wrong password" },
					new[] { "127.0.0.1,1", StandIn.Setting("uid"), StandIn.Setting("pwd") },
					new[] { "", StandIn.Setting("uid"), StandIn.Setting("pwd") } };
				foreach (string[] login in refused)
				{
					connect.txtServer.Text = login[0];
					connect.txtLogin.Text = login[1];
					connect.txtPassword.Text = login[2];
					Assert.Equal("Cannot connect to server \"" + login[0] + "\".", Ui.MessageOf(() => connect.btnConnect.PerformClick()));
					Assert.False(connect.IsDisposed);
				}
			}
		}

		[Fact]
		public void TheDefaultDatabaseIsTheFirstItemStartingWithItsName()
		{
			using (ComboBox combo = new ComboBox())
			{
				combo.Items.AddRange(new object[] { "master", "shop", "shopping" });
				Common.Common.SetDefaultDatabase(combo, "SHOP");
				Assert.Equal(1, combo.SelectedIndex);
				// No item starts with model, so nothing is selected.
				Common.Common.SetDefaultDatabase(combo, "model");
				Assert.Equal(-1, combo.SelectedIndex);
			}
		}
	}
}
