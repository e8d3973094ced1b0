/*
 * Selects the combo box item matching a default database name, passed in or read from the
 * "defaultdatabase" app setting.
 */
namespace Common
{
	public class Common
	{
		public Common()
		{
			
		}

		public static void SetDefaultDatabase(System.Windows.Forms.ComboBox combo, string defaultDatabase) 
		{
			// FindString matches the first item starting with the name, ignoring case; no match
			// returns -1, which clears the selection.
			combo.SelectedIndex = combo.FindString(defaultDatabase);
		}

		public static void SetDefaultDatabase(System.Windows.Forms.ComboBox combo) 
		{
			string defaultDatabase = System.Configuration.ConfigurationSettings.AppSettings.Get("defaultdatabase");
			combo.SelectedIndex = combo.FindString(defaultDatabase);
		}
	}
}
