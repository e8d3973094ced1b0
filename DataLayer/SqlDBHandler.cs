using System;
using System.Data;
using System.Data.SqlClient;

namespace DataLayer
{
	/// <summary>
	/// Runs commands on one SQL Server database through System.Data.SqlClient. Each call opens
	/// its own connection; a failed call returns null and leaves the server's message in ERR_MSG.
	/// </summary>
	public class SqlDBHandler
	{
		public string ERR_MSG = "";
		private string connectionString;

		public SqlDBHandler(string server, string database, string uid, string pwd)
		{
			connectionString = "Data Source=" + server + ";Initial Catalog=" + database + ";User ID=" + uid + ";Password=" + pwd;
		}

		public SqlDBHandler(string connectionString)
		{
			this.connectionString = connectionString;
		}

		public DataTable ExecDT(string sql)
		{
			return Fill(new SqlCommand(sql));
		}

		/// <summary>
		/// Writes the changed, added and deleted rows back to the table named by TableName.
		/// </summary>
		public void UpdateDT(DataTable dt)
		{
			using (SqlConnection conn = new SqlConnection(connectionString))
			{
				SqlDataAdapter da = new SqlDataAdapter("select * from " + dt.TableName, conn);
				SqlCommandBuilder cb = new SqlCommandBuilder(da);
				da.Update(dt);
			}
		}

		public DataTable GetTables()
		{
			return GetObjects("BASE TABLE");
		}

		public DataTable GetViews()
		{
			return GetObjects("VIEW");
		}

		/// <summary>
		/// Column 0 is "name;number", as sp_stored_procedures gives it.
		/// </summary>
		public DataTable GetSP()
		{
			DataTable dt = Fill(Procedure("sp_stored_procedures", "@sp_owner", "dbo"));
			if (dt != null)
				dt.Columns["PROCEDURE_NAME"].SetOrdinal(0);
			return dt;
		}

		/// <summary>
		/// One row per line of the procedure's text, each line with its line break.
		/// </summary>
		public DataTable GetSPText(string name)
		{
			return Fill(Procedure("sp_helptext", "@objname", name));
		}

		private DataTable GetObjects(string type)
		{
			SqlCommand cmd = new SqlCommand("select TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_TYPE = @type order by TABLE_NAME");
			cmd.Parameters.AddWithValue("@type", type);
			return Fill(cmd);
		}

		private SqlCommand Procedure(string name, string parameter, string value)
		{
			SqlCommand cmd = new SqlCommand(name);
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.Parameters.AddWithValue(parameter, value);
			return cmd;
		}

		private DataTable Fill(SqlCommand cmd)
		{
			DataTable dt = new DataTable();
			try
			{
				using (SqlConnection conn = new SqlConnection(connectionString))
				{
					cmd.Connection = conn;
					new SqlDataAdapter(cmd).Fill(dt);
				}
				ERR_MSG = "";
				return dt;
			}
			catch (Exception ex)
			{
				ERR_MSG = ex.Message;
				return null;
			}
		}
	}
}
