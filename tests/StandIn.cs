using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QASharp.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in of stubs/ with a new data folder, on the port and login of
	/// the tests' App.config, and stops it after the tests.
	/// </summary>
	public class StandIn : IDisposable
	{
		private Process process;
		private string data = Path.Combine(Path.GetTempPath(), "qasharp-tests-" + Guid.NewGuid());

		public StandIn()
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			string dll = Path.GetFullPath(Path.Combine(bin, "../../../../stubs/SqlServerStandIn/bin", new DirectoryInfo(bin).Parent.Name, "net10.0/SqlServerStandIn.dll"));
			string port = Setting("server").Split(',')[1];
			ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " \"" + data + "\" " + Setting("uid") + " " + Setting("pwd"));
			start.UseShellExecute = false;
			start.RedirectStandardOutput = true;
			process = Process.Start(start);
			// The stand-in's first line says that it listens.
			process.StandardOutput.ReadLine();
		}

		public static string Setting(string key)
		{
			return ConfigurationManager.AppSettings[key];
		}

		public void Dispose()
		{
			process.Kill();
			process.WaitForExit();
			Directory.Delete(data, true);
		}
	}

	[CollectionDefinition("StandIn")]
	public class StandInCollection : ICollectionFixture<StandIn>
	{
	}

	/// <summary>Drives the program's windows as a user does, through their own handlers.</summary>
	public static class Ui
	{
		private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

		public static T Field<T>(object owner, string name)
		{
			Type type = owner.GetType();
			while (type.GetField(name, Members) == null)
				type = type.BaseType;
			return (T)type.GetField(name, Members).GetValue(owner);
		}

		public static object Call(object owner, string name, params object[] args)
		{
			return owner.GetType().GetMethod(name, Members).Invoke(owner, args);
		}

		public static void Click(object owner, string menuItem)
		{
			Field<MenuItem>(owner, menuItem).PerformClick();
			Application.DoEvents();
		}

		/// <summary>Opens the main window; its Load fills the database box and the tree.</summary>
		public static frmQASharp Start()
		{
			frmQASharp main = new frmQASharp();
			main.Show();
			Application.DoEvents();
			return main;
		}

		/// <summary>The result tabs of a query window.</summary>
		public static TabControl Tabs(frmQueryWriter pad)
		{
			return Field<TabControl>(pad, "tabResult");
		}

		/// <summary>Types the query into the active query window and presses F5.</summary>
		public static frmQueryWriter Execute(frmQASharp main, string sql)
		{
			frmQueryWriter pad = (frmQueryWriter)main.ActiveMdiChild;
			pad.rtbQueryPad.Text = sql;
			Call(main, "frmQASharp_KeyDown", main, new KeyEventArgs(Keys.F5));
			Application.DoEvents();
			return pad;
		}

		/// <summary>
		/// Answers the next modal window that the action opens (a message box, a file or print
		/// dialog) with answer, and returns the message box's text, if it was one.
		/// </summary>
		public static string Answer(Action action, Action<Form> answer)
		{
			string text = null;
			Timer timer = new Timer();
			timer.Interval = 200;
			timer.Tick += delegate
			{
				Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
				if (dialog == null)
					return;
				timer.Stop();
				FieldInfo message = dialog.GetType().GetField("msgbox_text", Members);
				text = message == null ? null : (string)message.GetValue(dialog);
				answer(dialog);
			};
			timer.Start();
			action();
			timer.Dispose();
			return text;
		}

		public static string MessageOf(Action action)
		{
			return Answer(action, dialog => dialog.Close());
		}

		/// <summary>Types the path into the file dialog and presses its Open or Save button.</summary>
		public static void ChooseFile(FileDialog fileDialog, string path, Action action)
		{
			Answer(action, dialog =>
			{
				Field<ComboBox>(fileDialog, "fileNameComboBox").Text = path;
				Field<Button>(fileDialog, "openSaveButton").PerformClick();
			});
		}
	}
}
