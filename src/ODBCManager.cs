using System;
using Microsoft.Win32;

namespace LansaTra.SystemConfig
{
    /// <summary>
    /// Reads the system ODBC data sources from HKEY_LOCAL_MACHINE\SOFTWARE\ODBC\ODBC.INI.
    /// </summary>
    public static class ODBCManager
    {
        private const string ODBC_INI_KEY = @"SOFTWARE\ODBC\ODBC.INI\";

        /// <summary>
        /// Returns null when no system DSN by that name exists.
        /// </summary>
        public static ODBCDSN GetSystemDSN(String name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(ODBC_INI_KEY + name))
            {
                if (key == null)
                {
                    return null;
                }

                ODBCDSN dsn = new ODBCDSN();
                dsn.ServerName = Convert.ToString(key.GetValue("Server", String.Empty));
                return dsn;
            }
        }
    }
}
