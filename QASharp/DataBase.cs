/*
 * Lists the databases on a SQL Server instance by running sp_helpdb through DataLayer.SqlDBHandler
 * and returning the rows as a DataTable. The three overloads differ only in how they connect:
 * appSettings credentials against master, explicit SQL credentials, or Windows integrated
 * security. Exceptions from the call reach the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace QASharp
{	


	public class DataBase
		{
			public System.Data.DataTable GetDatabases()
			{
				DataTable dt = null;
				string[] values;
				string uid="";
				string pwd="";
				string server="";
				string database="";

				if (dt == null)
				{
					// Each key must exist in appSettings; values[0] takes the first value listed
					// for it.
					values =ConfigurationSettings.AppSettings.GetValues("uid");
					uid = values[0];
					values = ConfigurationSettings.AppSettings.GetValues("pwd");
					pwd = values[0];
					values =ConfigurationSettings.AppSettings.GetValues("server");
					server = values[0];	
					values = ConfigurationSettings.AppSettings.GetValues("database");
					database = values[0];

					// Connects to master, so sp_helpdb runs from the server's system database.
					DataLayer.SqlDBHandler DB=new DataLayer.SqlDBHandler(server,@"master",uid,pwd);
					try
					{
						dt = DB.ExecDT("sp_helpdb");
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message);
						throw ex;
					}

				}
				return dt;
			}
			public System.Data.DataTable GetDatabases(string server, string uid , string pwd, string database)
			{
				DataTable dt = null;
							
				if (dt == null)
				{

					
					DataLayer.SqlDBHandler DB=new DataLayer.SqlDBHandler(server,database,uid,pwd);
					try
					{
						dt = DB.ExecDT("sp_helpdb");
					}
					catch (Exception ex)
					{
						throw ex;
					}

				}
				return dt;
			}
			public System.Data.DataTable GetDatabases(string server, string database)
			{
				DataTable dt = null;
				// For server "db1" and database "master" this builds "Data Source = db1;Integrated
				// Security=SSPI;Initial Catalog=master".
				string conn= "Data Source = "+server+@";Integrated Security=SSPI;Initial Catalog="+database;								

				DataLayer.SqlDBHandler DB=new DataLayer.SqlDBHandler(conn);
					try
					{
						dt = DB.ExecDT("sp_helpdb");
					}
					catch (Exception ex)
					{
						throw ex;
					}


				return dt;
			}
				
	
	}
}
