using System;
using System.Collections.Generic;
using LansaTra.AccpacAPI;
using Xunit;

namespace LansaTra.AccpacAPI.Tests
{
    public class AccpacOrgsTests
    {
        /// <summary>
        /// The description is always "Org " plus the ID, so a test can check that a record came
        /// back whole. The caller chooses the driver and which of DSN, server and database are set.
        /// </summary>
        private static AccpacOrg NewOrg(string id, ushort driverID, string dsn, string server, string database)
        {
            AccpacOrg org = new AccpacOrg();
            org.OrgID = id;
            org.Description = "Org " + id;
            org.OrgType = AccpacOrgType.Company;
            org.SystemOrgID = "SYS";
            org.SignonID = "sa";
            org.DriverID = driverID;
            org.DSN = dsn;
            org.ServerName = server;
            org.DatabaseName = database;
            return org;
        }

        [Fact]
        public void DatabaseSpecificationIsPackedAndUnpackedForBothDrivers()
        {
            TestEnvironment.Install("7.1");
            // Unpacking a DSN-based spec looks up the server of ACCDSN from this system DSN entry.
            TestEnvironment.WriteSystemDSN("ACCDSN", "DSNSERVER");
            string dsn = null, server = null, database = null;

            // On the PSQL driver the spec is "server.dsn" and the database argument is not used.
            // Unpacking returns the DSN part as both the DSN and the database.
            string pervasive = AccpacOrgs.PackDatabaseSpecification(AccpacOrgs.ORG_DRIVERID_PSQL, "SAMDAT", "SRV", null);
            Assert.Equal("SRV.SAMDAT", pervasive);
            Assert.True(AccpacOrgs.UnpackDatabaseSpecification(pervasive, AccpacOrgs.ORG_DRIVERID_PSQL, ref dsn, ref server, ref database));
            Assert.Equal(new[] { "SAMDAT", "SRV", "SAMDAT" }, new[] { dsn, server, database });

            // A blank DSN (one space) makes the spec "server..database". The empty middle part
            // unpacks to a DSN of "".
            string byServer = AccpacOrgs.PackDatabaseSpecification(AccpacOrgs.ORG_DRIVERID_SQLS, " ", "SQL1", "SAMLTD");
            Assert.Equal("SQL1..SAMLTD", byServer);
            Assert.True(AccpacOrgs.UnpackDatabaseSpecification(byServer, AccpacOrgs.ORG_DRIVERID_SQLS, ref dsn, ref server, ref database));
            Assert.Equal(new[] { "", "SQL1", "SAMLTD" }, new[] { dsn, server, database });

            // With a DSN, the server argument is dropped and the spec is ".dsn.database". The
            // server comes back from the DSN's registry entry.
            string byDsn = AccpacOrgs.PackDatabaseSpecification(AccpacOrgs.ORG_DRIVERID_SQLS, "ACCDSN", "SQL1", "SAMLTD");
            Assert.Equal(".ACCDSN.SAMLTD", byDsn);
            Assert.True(AccpacOrgs.UnpackDatabaseSpecification(byDsn, AccpacOrgs.ORG_DRIVERID_SQLS, ref dsn, ref server, ref database));
            Assert.Equal(new[] { "ACCDSN", "DSNSERVER", "SAMLTD" }, new[] { dsn, server, database });

            // a DSN that is not in the registry gives no server
            Assert.True(AccpacOrgs.UnpackDatabaseSpecification(".NODSN.SAMLTD", AccpacOrgs.ORG_DRIVERID_SQLS, ref dsn, ref server, ref database));
            Assert.Equal(new[] { "NODSN", "", "SAMLTD" }, new[] { dsn, server, database });

            // Three parts are not valid on PSQL. Unpack returns false and resets all three outputs
            // to "" instead of keeping the values from the previous call.
            Assert.False(AccpacOrgs.UnpackDatabaseSpecification("SRV.SAM.DAT", AccpacOrgs.ORG_DRIVERID_PSQL, ref dsn, ref server, ref database));
            Assert.Equal(new[] { "", "", "" }, new[] { dsn, server, database });
        }

        [Fact]
        public void OrgRecordsAreInsertedReadWalkedUpdatedAndDeleted()
        {
            TestEnvironment.Install("7.1");
            AccpacOrgs orgs = new AccpacOrgs();
            // IntPtr.Zero opens without a user token; 0 means success.
            Assert.Equal(0, orgs.Open(IntPtr.Zero));
            try
            {
                Assert.Equal(0, orgs.Insert(NewOrg("SAMLTD", AccpacOrgs.ORG_DRIVERID_SQLS, null, "SQL1", "SAMLTD")));
                Assert.Equal(0, orgs.Insert(NewOrg("ABC", AccpacOrgs.ORG_DRIVERID_PSQL, "ABCDAT", "SRV", null)));
                Assert.Equal(0, orgs.Insert(NewOrg("MID", AccpacOrgs.ORG_DRIVERID_SQLS, null, "SQL2", "MIDDB")));

                AccpacOrg org = null;
                Assert.Equal(0, orgs.Get("SAMLTD", ref org));
                Assert.Equal("Org SAMLTD", org.Description);
                // Insert derives DatabaseSpecification from the driver, server and database.
                Assert.Equal("SQL1..SAMLTD", org.DatabaseSpecification);
                Assert.Equal("SQL1", org.ServerName);
                Assert.Equal("SAMLTD", org.DatabaseName);

                List<string> ids = new List<string>();
                // GetGE with an empty key starts at the first record. The walk follows ascending
                // OrgID, not insert order, and stops with EOF rather than NOT_FOUND.
                int rc = orgs.GetGE(string.Empty, ref org);
                while (rc == 0)
                {
                    ids.Add(org.OrgID);
                    rc = orgs.GetNext(ref org);
                }
                Assert.Equal(Ecodes.EOF, rc);
                Assert.Equal(new[] { "ABC", "MID", "SAMLTD" }, ids);

                // GetGE gives the first ID that sorts at or after "B", here MID. Once MID is
                // deleted it gives SAMLTD.
                Assert.Equal(0, orgs.GetGE("B", ref org));
                Assert.Equal("MID", org.OrgID);

                AccpacOrg changed = NewOrg("MID", AccpacOrgs.ORG_DRIVERID_SQLS, null, "SQL3", "MIDDB");
                changed.Description = "Changed";
                changed.Status = AccpacOrgs.ORG_STATUS_INACTIVE;
                // Update finds the record by OrgID and replaces its other fields with the ones
                // passed in.
                Assert.Equal(0, orgs.Update(changed));
                Assert.Equal(0, orgs.Get("MID", ref org));
                Assert.Equal("Changed", org.Description);
                Assert.Equal("SQL3", org.ServerName);
                Assert.Equal(AccpacOrgs.ORG_STATUS_INACTIVE, org.Status);

                Assert.Equal(0, orgs.Delete(changed));
                Assert.Equal(Ecodes.NOT_FOUND, orgs.Get("MID", ref org));
                Assert.Equal(0, orgs.GetGE("B", ref org));
                Assert.Equal("SAMLTD", org.OrgID);
            }
            finally
            {
                // Close runs in finally so that a failed assertion does not leave the store open.
                orgs.Close();
            }
        }

        [Fact]
        public void OrgChangesAreRefusedForDuplicateOrMissingIDs()
        {
            TestEnvironment.Install("7.1");
            AccpacOrgs orgs = new AccpacOrgs();
            Assert.Equal(0, orgs.Open(IntPtr.Zero));
            try
            {
                AccpacOrg org = NewOrg("SAMLTD", AccpacOrgs.ORG_DRIVERID_SQLS, null, "SQL1", "SAMLTD");
                Assert.Equal(0, orgs.Insert(org));
                // Inserting an OrgID that already exists is refused with DUPLICATE_KEY.
                Assert.Equal(Ecodes.DUPLICATE_KEY, orgs.Insert(org));

                AccpacOrg missing = NewOrg("NONE", AccpacOrgs.ORG_DRIVERID_SQLS, null, "SQL1", "NONE");
                Assert.Equal(Ecodes.NOT_FOUND, orgs.Update(missing));
                Assert.Equal(Ecodes.NOT_FOUND, orgs.Delete(missing));
                Assert.Equal(Ecodes.NOT_FOUND, orgs.Get("NONE", ref org));
                // A failed Get leaves the ref argument unchanged.
                Assert.Equal("SAMLTD", org.OrgID);
            }
            finally
            {
                orgs.Close();
            }
        }

        [Fact]
        public void OrgsDoNotOpenWithoutTheRegistryKey()
        {
            TestEnvironment.Uninstall();
            // Without the registry key Open returns -1.
            Assert.Equal(-1, new AccpacOrgs().Open(IntPtr.Zero));
            Assert.Null(AccpacOrgs.GetOrgs());
        }

        [Fact]
        public void GetOrgsListsOnlySqlServerOrgs()
        {
            TestEnvironment.Install("7.1");
            TestEnvironment.WriteSystemDSN("ORGDSN", "DSNHOST");
            AccpacOrgs orgs = new AccpacOrgs();
            Assert.Equal(0, orgs.Open(IntPtr.Zero));
            Assert.Equal(0, orgs.Insert(NewOrg("SAMLTD", AccpacOrgs.ORG_DRIVERID_SQLS, null, "SQL1", "SAMLTD")));
            Assert.Equal(0, orgs.Insert(NewOrg("BYDSN", AccpacOrgs.ORG_DRIVERID_SQLS, "ORGDSN", null, "DSNDB")));
            Assert.Equal(0, orgs.Insert(NewOrg("PSQL", AccpacOrgs.ORG_DRIVERID_PSQL, "PSQLDAT", "SRV", null)));
            // The store is closed before GetOrgs, which opens the store itself.
            orgs.Close();

            Dictionary<string, AccpacOrg> list = AccpacOrgs.GetOrgs();

            // The keys are compared as a sorted set because a dictionary has no fixed order. PSQL
            // is missing because it uses the other driver.
            Assert.Equal(new[] { "BYDSN", "SAMLTD" }, new SortedSet<string>(list.Keys));
            // BYDSN was inserted without a server, so its server name comes from the ORGDSN entry.
            Assert.Equal("DSNHOST", list["BYDSN"].ServerName);
            Assert.Equal("DSNDB", list["BYDSN"].DatabaseName);
            Assert.Equal("SQL1", list["SAMLTD"].ServerName);
            Assert.Equal("SAMLTD", list["SAMLTD"].DatabaseName);
        }
    }
}
