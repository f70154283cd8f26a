using System;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Plain record of org details; fields are public and unvalidated. SignonPW holds the raw
    /// 64 bytes of the database password.
    /// </summary>
    public class AccpacOrg
    {
        public String OrgID;
        public String Description;
        public AccpacOrgType OrgType;
        public String SystemOrgID;
        public ushort DriverID;
        public String DatabaseSpecification;
        public String DSN;
        public String ServerName;
        public String DatabaseName;
        public ushort SecLevel;
        public String SignonID;
        public byte[] SignonPW = new byte[64];
        public bool IsSecurityEnabled;
        public ushort Status;
    }
}
