using System;

namespace LansaTra.SystemConfig
{
    /// <summary>
    /// Plain record of an ODBC data source.
    /// </summary>
    public class ODBCDSN
    {
        public String ServerName;
    }
}
