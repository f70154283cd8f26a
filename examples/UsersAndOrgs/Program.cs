using System;
using System.Collections.Generic;
using LansaTra.AccpacAPI;

namespace UsersAndOrgs
{
    /// <summary>
    /// Lists the ERP's users and its SQL Server orgs.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // GetUsers returns null only when the ERP registry key is missing. An installed ERP
            // whose user store fails to open gives an empty dictionary, so the loop then prints
            // just the header.
            Dictionary<string, AccpacUser> users = AccpacUsers.GetUsers();
            if (users == null)
            {
                Console.WriteLine("No users: the ERP is not installed or its users could not be read.");
            }
            else
            {
                Console.WriteLine("Users:");
                foreach (AccpacUser user in users.Values)
                {
                    // Negative alignment pads each column on the right. Longer values are not cut,
                    // so a long name pushes the following columns out of line.
                    Console.WriteLine("  {0,-8} {1,-20} {2,-13} {3,-8} {4,-8} {5}",
                        user.UserId, user.UserName, user.AccountType, user.AccountStatus, user.AuthenticationMethod, user.Email1);
                }
            }

            // GetOrgs is also null when the registry key is missing. It returns only SQL Server
            // orgs and leaves out orgs on the other driver.
            Dictionary<string, AccpacOrg> orgs = AccpacOrgs.GetOrgs();
            if (orgs == null)
            {
                Console.WriteLine("No orgs: the ERP is not installed or its orgs could not be read.");
            }
            else
            {
                Console.WriteLine("SQL Server orgs:");
                foreach (AccpacOrg org in orgs.Values)
                {
                    Console.WriteLine("  {0,-6} {1,-30} {2,-12} {3}", org.OrgID, org.Description, org.ServerName, org.DatabaseName);
                }
            }
        }
    }
}
