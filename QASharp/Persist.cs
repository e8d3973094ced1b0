/*
 * Holds connection settings (a trusted-connection flag, a server name and a database name) in
 * static fields, so every caller in the process reads and writes one shared set of values.
 */
namespace QASharp
{
    /// <summary>
    /// Summary description for Persist.
    /// </summary>
    public class Persist
    {
        public Persist()
        {
        }

        #region Data members

        /// <summary>
        /// Defaults are not trusted and empty names; setters store values unchecked until a caller
        /// assigns them.
        /// </summary>
        private static bool _isTrusted = false;
        private static string _server = "";
        private static string _database = "";

        #endregion

        #region Properties

        public static bool IsTrusted
        {
            get{return _isTrusted;}
            set{_isTrusted = value;}
        }

        public static string Server
        {
            get{return _server;}
            set{_server = value;}
        }

        public static string Database
        {
            get{return _database;}
            set{_database = value;}
        }

        #endregion


    }
}
