using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using LansaTra.SystemConfig;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Wrapper over one native org-database handle; an instance is either closed or holds exactly
    /// one open handle, and every record call reuses a single buffer struct, so one instance must
    /// not be shared across threads.
    /// </summary>
    public class AccpacOrgs
    {
        public const ushort SIZEOF_ORGID = 6;
        public const ushort SIZEOF_ORGDESC = 60;

        public const ushort ORG_TYPE_SYSTEM = 0;
        public const ushort ORG_TYPE_COMPANY = 1;
        public const ushort ORG_TYPE_COMBINED = 2;

        public const ushort ORG_DRIVERID_PSQL = 0;
        public const ushort ORG_DRIVERID_SQLS = 2;

        public const ushort ORG_SECLVL_NONE = 0;
        public const ushort ORG_SECLVL_DB = 1;
        public const ushort ORG_SECLVL_USER = 2;

        public const ushort ORG_STATUS_ACTIVE = 0;
        public const ushort ORG_STATUS_INACTIVE = 1;

        private const ushort SIZEOF_DB = 260;
        private const ushort SIZEOF_DBUSER = 128;
        private const ushort SIZEOF_DBPWD = 64;

        /// <summary>
        /// Pack = 1 with fixed byte arrays mirrors the native record byte for byte; reordering or
        /// resizing any field shifts every later field the native side reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct OrgStruct
        {
            /// <summary>
            /// Set to Marshal.SizeOf of this struct before each native call so the native side is
            /// told how large a record it receives.
            /// </summary>
            public ushort wSizeOrg;
            public unsafe fixed byte bOrgID[SIZEOF_ORGID];
            public unsafe fixed byte bDesc[SIZEOF_ORGDESC];
            public ushort wOrgType;
            public unsafe fixed byte bSystemOrgID[SIZEOF_ORGID];
            public ushort wDriverID;
            public unsafe fixed byte bDatabase[SIZEOF_DB];
            public ushort wSecLevel;
            public unsafe fixed byte bSignonID[SIZEOF_DBUSER];
            public unsafe fixed byte bSignonPW[SIZEOF_DBPWD];
            public ushort fSecEnabled;
            public ushort wStatus;
        }

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgOpen(
            Int32 reserved,
            out IntPtr handle);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgOpenByToken(
            IntPtr token,
            out IntPtr handle);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgClose(
            IntPtr handle);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgGet(
           IntPtr handle,
           ref OrgStruct org);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgGetGE(
           IntPtr handle,
           ref OrgStruct org);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgGetNext(
           IntPtr handle,
           ref OrgStruct org);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgInsert(
           IntPtr handle,
           ref OrgStruct org);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgUpdate(
           IntPtr handle,
           ref OrgStruct org);

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi, SetLastError = false, CallingConvention = CallingConvention.StdCall)]
        static extern Int32 orgDelete(
           IntPtr handle,
           ref OrgStruct org);

        // == properties and data
        // ======================

        private OrgStruct orgStruct;

        private bool _IsOpen;
        private IntPtr handleOrg;

        // == public methods
        // =================

        public AccpacOrgs()
        {
            this.orgStruct = new OrgStruct();
            this._IsOpen = false;
            this.handleOrg = IntPtr.Zero;
        }

        /// <summary>
        /// The finalizer only closes the handle if Open succeeded, so a failed or never-called Open
        /// leaves nothing to release.
        /// </summary>
        ~AccpacOrgs()
        {
            if (this._IsOpen)
            {
                orgClose(this.handleOrg);
                this.handleOrg = IntPtr.Zero;
                this._IsOpen = false;
            }
        }

        public int Open(IntPtr userToken)
        {
            // integrate with Sage Accpac ERP
            AccpacConfig config = AccpacConfig.GetInstance();

            if (!config.IsInstalled)
            {
                return -1; // not installed
            }

            if (this._IsOpen)
            {
                // A second Open would overwrite the handle and leak the one already open, so it is
                // refused.
                throw new Exception("orgs is already open");
            }

            int result;
            // orgOpenByToken is only called for version 7.1 or later; any earlier version always
            // opens without the token, even when one is given.
            if (config.VersionMajor == 7 && config.VersionMinor >= 1 || config.VersionMajor > 7)
            {
                if (userToken == IntPtr.Zero)
                {
                    result = orgOpen(0, out this.handleOrg);
                }
                else
                {
                    result = orgOpenByToken(userToken, out this.handleOrg);
                }
            }
            else
            {
                result = orgOpen(0, out this.handleOrg);
            }

            // The open flag is only set on a zero result, so a failed open leaves Get, Insert and
            // the rest throwing "not open".
            if (result == 0)
            {
                this._IsOpen = true;
            }

            return result;
        }

        public void Close()
        {
            if (this._IsOpen)
            {
                orgClose(this.handleOrg);
                this.handleOrg = IntPtr.Zero;
                this._IsOpen = false;
            }
        }

        public int Get(string sOrgID, ref AccpacOrg org)
        {
            if (this._IsOpen == false)
            {
                throw new Exception("orgs is not open");
            }

            this.orgStruct.wSizeOrg = (ushort)Marshal.SizeOf(this.orgStruct);
            this.SetOrgID(sOrgID);

            int result = orgGet(this.handleOrg, ref this.orgStruct);
            if (result == 0)
            {
                org = this.GetOrgData();
                // A record whose type is not system, company or combined is reported with the same
                // code used for a mismatched record, and org keeps its previous value.
                if (org == null)
                {
                    result = Ecodes.BAD_DATA; // RECORD_IS_DIFFERENT
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the first record whose key is equal to or greater than sOrgID; an empty key
        /// starts from the first record.
        /// </summary>
        public int GetGE(string sOrgID, ref AccpacOrg org)
        {
            if (this._IsOpen == false)
            {
                throw new Exception("orgs is not open");
            }

            this.orgStruct.wSizeOrg = (ushort)Marshal.SizeOf(this.orgStruct);
            this.SetOrgID(sOrgID);

            int result = orgGetGE(this.handleOrg, ref this.orgStruct);
            if (result == 0)
            {
                org = this.GetOrgData();
                if (org == null)
                {
                    result = Ecodes.BAD_DATA; // RECORD_IS_DIFFERENT
                }
            }

            return result;
        }

        /// <summary>
        /// Continues from the position left by the last Get, GetGE or GetNext on this handle, using
        /// the key still held in the shared struct.
        /// </summary>
        public int GetNext(ref AccpacOrg org)
        {
            if (this._IsOpen == false)
            {
                throw new Exception("orgs is not open");
            }

            this.orgStruct.wSizeOrg = (ushort)Marshal.SizeOf(this.orgStruct);

            int result = orgGetNext(this.handleOrg, ref this.orgStruct);
            if (result == 0)
            {
                org = this.GetOrgData();
                if (org == null)
                {
                    result = Ecodes.BAD_DATA; // RECORD_IS_DIFFERENT
                }
            }

            return result;
        }

        public int Insert(AccpacOrg org)
        {
            if (this._IsOpen == false)
            {
                throw new Exception("orgs is not open");
            }

            this.orgStruct.wSizeOrg = (ushort)Marshal.SizeOf(this.orgStruct);

            // Nothing is sent to the native side when the type cannot be mapped; the struct may
            // already hold the new ID and description.
            if (this.SetOrgData(org) == false)
            {
                return Ecodes.BAD_DATA; // RECORD_IS_DIFFERENT
            }

            return orgInsert(this.handleOrg, ref this.orgStruct);
        }

        public int Update(AccpacOrg org)
        {
            if (this._IsOpen == false)
            {
                throw new Exception("orgs is not open");
            }

            this.orgStruct.wSizeOrg = (ushort)Marshal.SizeOf(this.orgStruct);

            if (this.SetOrgData(org) == false)
            {
                return Ecodes.BAD_DATA; // RECORD_IS_DIFFERENT
            }

            return orgUpdate(this.handleOrg, ref this.orgStruct);
        }

        public int Delete(AccpacOrg org)
        {
            if (this._IsOpen == false)
            {
                throw new Exception("orgs is not open");
            }

            this.orgStruct.wSizeOrg = (ushort)Marshal.SizeOf(this.orgStruct);
            // Only the ID is written, so the delete is keyed on it while the other fields keep
            // whatever the last call left.
            this.SetOrgID(org.OrgID);

            return orgDelete(this.handleOrg, ref this.orgStruct);
        }

        // == private methods
        // ==================

        private AccpacOrg GetOrgData()
        {
            AccpacOrg org = new AccpacOrg();

            org.OrgID = this.GetOrgID();
            org.Description = this.GetDescription();

            switch (this.GetOrgType())
            {
                case ORG_TYPE_SYSTEM:
                    org.OrgType = AccpacOrgType.System;
                    break;
                case ORG_TYPE_COMPANY:
                    org.OrgType = AccpacOrgType.Company;
                    break;
                case ORG_TYPE_COMBINED:
                    org.OrgType = AccpacOrgType.Combined;
                    break;
                default:
                    return null; // RECORD_IS_DIFFERENT
            }

            org.SystemOrgID = this.GetSystemOrgID();
            org.DriverID = this.GetDriverID();

            org.DatabaseSpecification = this.GetDatabaseSpecification();
            // The return value is ignored; on a spec that does not parse, DSN, server and database
            // stay empty.
            UnpackDatabaseSpecification(
                org.DatabaseSpecification,
                org.DriverID,
                ref org.DSN,
                ref org.ServerName,
                ref org.DatabaseName);

            org.SecLevel = this.GetSecurityLevel();
            org.SignonID = this.GetSignonID();
            org.SignonPW = this.GetPassword();

            org.IsSecurityEnabled = this.GetSecEnabled() != 0;

            org.Status = this.GetStatus();

            return org;
        }

        private bool SetOrgData(AccpacOrg org)
        {
            this.SetOrgID(org.OrgID);
            this.SetDescription(org.Description);

            switch (org.OrgType)
            {
                case AccpacOrgType.System:
                    this.SetOrgType(ORG_TYPE_SYSTEM);
                    break;
                case AccpacOrgType.Company:
                    this.SetOrgType(ORG_TYPE_COMPANY);
                    break;
                case AccpacOrgType.Combined:
                    this.SetOrgType(ORG_TYPE_COMBINED);
                    break;
                default:
                    return false; // RECORD_IS_DIFFERENT
            }

            this.SetSystemOrgID(org.SystemOrgID);
            this.SetDriverID(org.DriverID);
            String dbspec = AccpacOrgs.PackDatabaseSpecification(org.DriverID, org.DSN, org.ServerName, org.DatabaseName);
                
            this.SetDatabaseSpecification(dbspec);
            this.SetSecurityLevel(org.SecLevel);
            this.SetSignonID(org.SignonID);
            this.SetPassword(org.SignonPW);

            this.SetSecEnabled(org.IsSecurityEnabled ? (ushort)1 : (ushort)0);
            this.SetStatus(org.Status);

            return true;
        }

        unsafe private string GetOrgID()
        {
            byte[] buffer = new byte[SIZEOF_ORGID];
            fixed (byte* ptr = this.orgStruct.bOrgID)
            {
                Marshal.Copy(new IntPtr((void*)ptr), buffer, 0, SIZEOF_ORGID);
            }
            return Encode.MultiByteToString(buffer).TrimEnd(' ');
        }

        unsafe private void SetOrgID(string value)
        {
            // Pads to exactly SIZEOF_ORGID characters; an ID longer than 6 makes the pad count
            // negative and throws.
            value += new string(' ', SIZEOF_ORGID - value.Length); // pad
            byte[] buffer = Encode.StringToMultiByte(value);
            fixed (byte* ptr = this.orgStruct.bOrgID)
            {
                // Copies exactly 6 bytes; if the encoded text is shorter than that, Marshal.Copy
                // throws.
                Marshal.Copy(buffer, 0, new IntPtr((void*)ptr), SIZEOF_ORGID);
            }
        }

        unsafe private string GetDescription()
        {
            byte[] buffer = new byte[SIZEOF_ORGDESC];
            fixed (byte* ptr = this.orgStruct.bDesc)
            {
                Marshal.Copy(new IntPtr((void*)ptr), buffer, 0, SIZEOF_ORGDESC);
            }
            return Encode.MultiByteToString(buffer).TrimEnd(' ');
        }

        unsafe private void SetDescription(string value)
        {
            value += new string(' ', SIZEOF_ORGDESC - value.Length); // pad
            byte[] buffer = Encode.StringToMultiByte(value);
            fixed (byte* ptr = this.orgStruct.bDesc)
            {
                Marshal.Copy(buffer, 0, new IntPtr((void*)ptr), SIZEOF_ORGDESC);
            }
        }

        private ushort GetOrgType()
        {
            return this.orgStruct.wOrgType;
        }

        private void SetOrgType(ushort value)
        {
            this.orgStruct.wOrgType = value;
        }

        unsafe private string GetSystemOrgID()
        {
            byte[] buffer = new byte[SIZEOF_ORGID];
            fixed (byte* ptr = this.orgStruct.bSystemOrgID)
            {
                Marshal.Copy(new IntPtr((void*)ptr), buffer, 0, SIZEOF_ORGID);
            }
            return Encode.MultiByteToString(buffer).TrimEnd(' ');
        }

        unsafe private void SetSystemOrgID(string value)
        {
            value += new string(' ', SIZEOF_ORGID - value.Length); // pad
            byte[] buffer = Encode.StringToMultiByte(value);
            fixed (byte* ptr = this.orgStruct.bSystemOrgID)
            {
                Marshal.Copy(buffer, 0, new IntPtr((void*)ptr), SIZEOF_ORGID);
            }
        }

        private ushort GetDriverID()
        {
            return this.orgStruct.wDriverID;
        }

        private void SetDriverID(ushort value)
        {
            this.orgStruct.wDriverID = value;
        }

        unsafe private string GetDatabaseSpecification()
        {
            byte[] buffer = new byte[SIZEOF_DB];
            fixed (byte* ptr = this.orgStruct.bDatabase)
            {
                Marshal.Copy(new IntPtr((void*)ptr), buffer, 0, SIZEOF_DB);
            }
            // The spec is NUL-terminated rather than space-padded, so it is cut at the first NUL
            // instead of trimmed.
            string dbspec = Encode.MultiByteToString(buffer);
            int npos = dbspec.IndexOf('\0');
            if (npos > -1)
            {
                dbspec = dbspec.Substring(0, npos);
            }
            return dbspec;
        }

        unsafe private void SetDatabaseSpecification(string value)
        {
            // Padding with NULs to 260 characters gives the native side a terminated string; a
            // spec over 260 characters leaves no terminator.
            byte[] buffer = Encode.StringToMultiByte(value.PadRight(SIZEOF_DB, '\0'));
            fixed (byte* ptr = this.orgStruct.bDatabase)
            {
                Marshal.Copy(buffer, 0, new IntPtr((void*)ptr), SIZEOF_DB);
            }
        }

        /// <summary>
        /// Returns false only for an unknown driver or a Pervasive spec without exactly one dot; a
        /// malformed SQL Server spec returns true with empty outputs.
        /// </summary>
        public static bool UnpackDatabaseSpecification(
            string dbspec,
            ushort driverID,
            ref string dsn,
            ref string serverName,
            ref string databaseName)
        {
            dsn = String.Empty;
            serverName = String.Empty;
            databaseName = String.Empty;

            string[] parts;
            switch (driverID)
            {
                case ORG_DRIVERID_PSQL:
                    // Pervasive form is "server.dsn", e.g. "SRV.SAMDAT" gives server SRV and DSN
                    // SAMDAT, which is also used as the database name.
                    parts = dbspec.Split(new char[] { '.' });
                    if (parts.Length != 2)
                    {
                        return false;
                    }
                    serverName = parts[0];
                    dsn = parts[1];
                    databaseName = dsn;
                    break;

                case ORG_DRIVERID_SQLS:
                    // SQL Server spec is either "server..database" or ".dsn.database"; in the
                    // second form the server is looked up from the system DSN.
                    if (dbspec.Contains(".."))
                    {
                        parts = dbspec.Split(new string[] { ".." }, StringSplitOptions.None);
                        if (parts.Length != 2)
                        {
                            break;
                        }
                        serverName = parts[0];
                        databaseName = parts[1];
                    }
                    else
                    {
                        parts = dbspec.Split(new char[] { '.' });
                        if (parts.Length != 3)
                        {
                            break;
                        }
                        dsn = parts[1];
                        serverName = GetServerName(dsn);
                        databaseName = parts[2];
                    }
                    break;

                default:
                    return false;
            }
            
            return true;
        }

        public static string PackDatabaseSpecification(
            ushort driverID,
            string dsn,
            string serverName,
            string databaseName)
        {
            // Stays null for an unknown driver ID, so SetDatabaseSpecification would then fail on
            // the null value.
            String dbspec = null;

            String dsnl = string.IsNullOrWhiteSpace(dsn) ? string.Empty : dsn;
            String servernamel = string.IsNullOrWhiteSpace(serverName) ? string.Empty : serverName;
            String databasenamel = string.IsNullOrWhiteSpace(databaseName) ? string.Empty : databaseName;

            switch (driverID)
            {
                case ORG_DRIVERID_PSQL:
                    dbspec = String.Format("{0}.{1}", servernamel, dsnl);
                    break;

                case ORG_DRIVERID_SQLS:
                    if (dsnl.Length > 0)
                    {
                        // A DSN takes precedence over a server name; e.g. DSN "ACC" with database
                        // "SAMLTD" packs to ".ACC.SAMLTD".
                        dbspec = String.Format(".{0}.{1}", dsnl, databasenamel);
                    }
                    else
                    {
                        dbspec = String.Format("{0}..{1}", servernamel, databasenamel);
                    }
                    break;
            }

            return dbspec;
        }

        private static string GetServerName(string dsnName)
        {
            if (dsnName.Length > 0)
            {
                ODBCDSN dsn = ODBCManager.GetSystemDSN(dsnName);
                if (dsn != null)
                {
                    return dsn.ServerName;
                }
            }
            // Empty when the DSN name is empty or no system DSN by that name exists.
            return string.Empty;
        }

        private ushort GetSecurityLevel()
        {
            return this.orgStruct.wSecLevel;
        }

        private void SetSecurityLevel(ushort value)
        {
            this.orgStruct.wSecLevel = value;
        }

        unsafe private string GetSignonID()
        {
            byte[] buffer = new byte[SIZEOF_DBUSER];
            fixed (byte* ptr = this.orgStruct.bSignonID)
            {
                Marshal.Copy(new IntPtr((void*)ptr), buffer, 0, SIZEOF_DBUSER);
            }
            return Encode.MultiByteToString(buffer).TrimEnd(' ');
        }

        unsafe private void SetSignonID(string value)
        {
            value += new string(' ', SIZEOF_DBUSER - value.Length); // pad
            byte[] buffer = Encode.StringToMultiByte(value);
            fixed (byte* ptr = this.orgStruct.bSignonID)
            {
                Marshal.Copy(buffer, 0, new IntPtr((void*)ptr), SIZEOF_DBUSER);
            }
        }

        /// <summary>
        /// The password is kept as raw bytes, not decoded text, so it round-trips unchanged.
        /// </summary>
        unsafe private byte[] GetPassword()
        {
            byte[] buffer = new byte[SIZEOF_DBPWD];
            fixed (byte* ptr = this.orgStruct.bSignonPW)
            {
                Marshal.Copy(new IntPtr((void*)ptr), buffer, 0, SIZEOF_DBPWD);
            }
            return buffer;
        }

        unsafe private void SetPassword(byte[] value)
        {
            fixed (byte* ptr = this.orgStruct.bSignonPW)
            {
                // Always copies 64 bytes, so the array passed in must hold at least 64.
                Marshal.Copy(value, 0, new IntPtr((void*)ptr), SIZEOF_DBPWD);
            }
        }

        private ushort GetSecEnabled()
        {
            return this.orgStruct.fSecEnabled;
        }

        private void SetSecEnabled(ushort value)
        {
            this.orgStruct.fSecEnabled = value;
        }

        private ushort GetStatus()
        {
            return this.orgStruct.wStatus;
        }

        private void SetStatus(ushort value)
        {
            this.orgStruct.wStatus = value;
        }

        /// <summary>
        /// Returns only SQL Server entries keyed by org ID, or null when the product is not
        /// installed, reading the list fails or any step throws.
        /// </summary>
        public static Dictionary<string, AccpacOrg> GetOrgs()
        {
            if (!AccpacConfig.GetInstance().IsInstalled)
            {
                return null;
            }

            Dictionary<string, AccpacOrg> orgs = new Dictionary<string, AccpacOrg>();

            AccpacOrgs accOrgs = new AccpacOrgs();

            try
            {
                IntPtr userToken = IntPtr.Zero;
                int recstat = 0;

                // open the orgs VD
                recstat = accOrgs.Open(userToken);

                // The token is never set, so the open always goes through orgOpen without a token.
                if (userToken != IntPtr.Zero)
                {
                    AccpacUsers.FreeUserToken(userToken);
                    userToken = IntPtr.Zero;
                }

                if (recstat == 0)
                {
                    AccpacOrg accOrg = new AccpacOrg();

                    recstat = accOrgs.GetGE(string.Empty, ref accOrg);
                    while (recstat == 0)
                    {
                        if (accOrg.DriverID == ORG_DRIVERID_SQLS)
                        {
                            orgs.Add(accOrg.OrgID, accOrg);
                        }
                        recstat = accOrgs.GetNext(ref accOrg);
                    }
                    if (recstat == Ecodes.EOF)
                    {
                        recstat = 0;
                    }
                    else
                    {
                        return null;
                    }

                    accOrgs.Close();
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                // Close is guarded by the open flag, so the earlier Close followed by this one
                // does no harm.
                accOrgs.Close();
            }

            return orgs;
        }
    }
}
