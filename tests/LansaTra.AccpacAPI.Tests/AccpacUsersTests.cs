using System;
using System.Collections.Generic;
using LansaTra.AccpacAPI;
using Xunit;

namespace LansaTra.AccpacAPI.Tests
{
    public class AccpacUsersTests
    {
        // UserID|UserName|AccountType|AccountStatus|LanguageID|Password|AuthMethod|Phone|Email1|Email2|Domain|WindowsUserID|WindowsPassword
        private static readonly string[] Users =
        {
            "USER1|First User|0|1|ENG|PASS1|1|555-0100|one@example.com||||",
            "ADMIN|Administrator|1|0|ENG|ADMINPW|3|555-0199|admin@example.com|boss@example.com|CORP|jsmith|WinPass",
            "CLOCK|Time Card|2|0|FRA|Mixed-Case|2|||||",
        };

        private static void InstallWithUsers(string version, bool increasedComplexity = false)
        {
            // The second argument turns enhanced security on, so the user list file supplies the
            // method, phone and e-mails.
            TestEnvironment.Install(version, true, increasedComplexity);
            TestEnvironment.WriteUsers(Users);
        }

        [Fact]
        public void GetUsersListsAllUsersWithTheirV2Details()
        {
            InstallWithUsers("7.1");

            Dictionary<string, AccpacUser> users = AccpacUsers.GetUsers();

            Assert.Equal(new[] { "ADMIN", "CLOCK", "USER1" }, new SortedSet<string>(users.Keys));
            AccpacUser admin = users["ADMIN"];
            Assert.Equal("Administrator", admin.UserName);
            Assert.Equal(AccpacUserAccountType.Administrator, admin.AccountType);
            Assert.Equal(AccpacUserAccountStatus.Active, admin.AccountStatus);
            Assert.Equal("ENG", admin.LanguageId);
            Assert.Equal(AccpacUserAuthenticationMethod.Both, admin.AuthenticationMethod);
            Assert.Equal("555-0199", admin.PhoneNumber);
            Assert.Equal("admin@example.com", admin.Email1);
            Assert.Equal("boss@example.com", admin.Email2);
            Assert.Equal(AccpacUserAccountStatus.Inactive, users["USER1"].AccountStatus);
            Assert.Equal(AccpacUserAuthenticationMethod.Sage300, users["USER1"].AuthenticationMethod);
            Assert.Equal(AccpacUserAccountType.TimeCard, users["CLOCK"].AccountType);
            Assert.Equal(AccpacUserAuthenticationMethod.Windows, users["CLOCK"].AuthenticationMethod);
        }

        [Fact]
        public void BeforeVersion71UsersComeWithoutAuthenticationMethodPhoneOrEmails()
        {
            // Before 7.1 the method always reads as the ERP's own sign-on, and phone and e-mails
            // are "" rather than null.
            InstallWithUsers("7.0");

            AccpacUser admin = AccpacUsers.GetUsers()["ADMIN"];

            Assert.Equal("Administrator", admin.UserName);
            Assert.Equal(AccpacUserAccountType.Administrator, admin.AccountType);
            Assert.Equal(AccpacUserAuthenticationMethod.Sage300, admin.AuthenticationMethod);
            Assert.Equal(new[] { "", "", "" }, new[] { admin.PhoneNumber, admin.Email1, admin.Email2 });
        }

        [Fact]
        public void GetUsersIsNullWithoutTheRegistryKey()
        {
            TestEnvironment.Uninstall();
            Assert.Null(AccpacUsers.GetUsers());
            // The signed-in overload is also null when the ERP is not installed.
            Assert.Null(AccpacUsers.GetUsers("ADMIN", "ADMINPW"));
        }

        [Fact]
        public void GetUsersSignedInListsUsersOnlyForGoodCredentials()
        {
            InstallWithUsers("7.1");

            Dictionary<string, AccpacUser> users = AccpacUsers.GetUsers("ADMIN", "ADMINPW");

            Assert.Equal(3, users.Count);
            Assert.Equal("admin@example.com", users["ADMIN"].Email1);
            // A wrong password or an unknown user gives null, not an empty dictionary.
            Assert.Null(AccpacUsers.GetUsers("ADMIN", "WRONG"));
            Assert.Null(AccpacUsers.GetUsers("NOBODY", "ADMINPW"));
        }

        [Fact]
        public void ValidateUserUpperCasesThePasswordOnlyWithoutIncreasedComplexity()
        {
            InstallWithUsers("7.1");
            // Without increased complexity the password is upper-cased before the compare.
            // "adminpw" therefore matches ADMINPW, but the stored "Mixed-Case" can never match.
            Assert.Equal(Ecodes.SUCCESS, AccpacUsers.ValidateUser("ADMIN", "adminpw"));
            Assert.Equal(Ecodes.BAD_PW, AccpacUsers.ValidateUser("CLOCK", "Mixed-Case"));
            Assert.Equal(Ecodes.BAD_PW, AccpacUsers.ValidateUser("ADMIN", "other"));
            Assert.Equal(Ecodes.NOT_FOUND, AccpacUsers.ValidateUser("NOBODY", "ADMINPW"));
            // This ID gives -1, not the NOT_FOUND that NOBODY gets.
            Assert.Equal(-1, AccpacUsers.ValidateUser("ADMINISTRATOR", "ADMINPW"));

            // With increased complexity on, passwords are compared exactly as typed.
            InstallWithUsers("7.1", true);
            Assert.Equal(Ecodes.SUCCESS, AccpacUsers.ValidateUser("CLOCK", "Mixed-Case"));
            Assert.Equal(Ecodes.BAD_PW, AccpacUsers.ValidateUser("ADMIN", "adminpw"));
        }

        [Fact]
        public void ValidateWinUserChecksTheWindowsAccountsPassword()
        {
            InstallWithUsers("7.1");
            Assert.Equal(Ecodes.SUCCESS, AccpacUsers.ValidateWinUser("CORP", "jsmith", "WinPass"));
            Assert.Equal(Ecodes.BAD_PW, AccpacUsers.ValidateWinUser("CORP", "jsmith", "wrong"));
            Assert.Equal(Ecodes.NOT_FOUND, AccpacUsers.ValidateWinUser("CORP", "nobody", "WinPass"));
            // A Windows account that maps to no user gives NOT_FOUND, even when the password is
            // wrong.
            Assert.Equal(Ecodes.NOT_FOUND, AccpacUsers.ValidateWinUser(Environment.UserDomainName, Environment.UserName, "wrong"));
        }

        [Fact]
        public void WindowsUsersExistTellsWhetherAnyUserHasAWindowsAccount()
        {
            InstallWithUsers("7.1");
            bool exist;
            Assert.Equal(0, AccpacUsers.WindowsUsersExist(out exist));
            Assert.True(exist);

            // With only USER1 left, no user has a Windows account.
            TestEnvironment.WriteUsers(Users[0]);
            Assert.Equal(0, AccpacUsers.WindowsUsersExist(out exist));
            Assert.False(exist);
        }

        [Fact]
        public void GetUserIDFindsTheUserOfAWindowsAccount()
        {
            InstallWithUsers("7.1");
            string userId;
            // Domain and account are matched regardless of case.
            Assert.Equal(Ecodes.SUCCESS, AccpacUsers.GetUserID("corp", "JSMITH", out userId));
            Assert.Equal("ADMIN", userId);

            Assert.Equal(Ecodes.NOT_FOUND, AccpacUsers.GetUserID("CORP", "nobody", out userId));
            // On NOT_FOUND the output is "", not null.
            Assert.Equal("", userId);
        }

        [Fact]
        public void UserTokensOpenRecordsUntilTheyAreFreed()
        {
            InstallWithUsers("7.1");
            // Each line of the logins file under the shared data folder holds a SQL login and its
            // password, as "login|password".
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Environment.GetEnvironmentVariable("A4WAPI_DATA"), "logins"), new[] { "sa|SqlPass" });
            IntPtr userToken, sqlToken;
            Assert.Equal(Ecodes.SUCCESS, AccpacUsers.GetUserTokenForUser("ADMIN", "ADMINPW", out userToken));
            Assert.Equal(Ecodes.SUCCESS, AccpacUsers.GetUserTokenForSQLLogin("sa", "SqlPass", out sqlToken));
            Assert.Equal(Ecodes.BAD_PW, AccpacUsers.GetUserTokenForSQLLogin("sa", "wrong", out IntPtr none));
            // A failed token call sets the token to IntPtr.Zero.
            Assert.Equal(IntPtr.Zero, none);
            Assert.Equal(-1, AccpacUsers.GetUserTokenForUser("ADMINISTRATOR", "ADMINPW", out none));

            AccpacUsers users = new AccpacUsers();
            Assert.Equal(0, users.Open(userToken));
            users.Close();
            AccpacOrgs orgs = new AccpacOrgs();
            Assert.Equal(0, orgs.Open(sqlToken));
            orgs.Close();

            Assert.Equal(0, AccpacUsers.FreeUserToken(userToken));
            Assert.Equal(0, AccpacUsers.FreeUserToken(sqlToken));
            // A freed token no longer opens either store and gives NO_ACCESS.
            Assert.Equal(Ecodes.NO_ACCESS, users.Open(userToken));
            Assert.Equal(Ecodes.NO_ACCESS, orgs.Open(sqlToken));
        }

        [Fact]
        public void UserRecordsAreReadByKeyAndInOrder()
        {
            InstallWithUsers("7.1");
            AccpacUsers users = new AccpacUsers();
            Assert.Equal(0, users.Open(IntPtr.Zero));
            try
            {
                AccpacUser user = null;
                Assert.Equal(0, users.Get("USER1", ref user));
                Assert.Equal("First User", user.UserName);
                Assert.Equal("555-0100", user.PhoneNumber);
                Assert.Equal(Ecodes.NOT_FOUND, users.Get("NOBODY", ref user));

                Assert.Equal(0, users.GetGE("B", ref user));
                Assert.Equal("CLOCK", user.UserId);
                // GetNext continues in key order after GetGE and gives EOF past the last user.
                Assert.Equal(0, users.GetNext(ref user));
                Assert.Equal("USER1", user.UserId);
                Assert.Equal(Ecodes.EOF, users.GetNext(ref user));
            }
            finally
            {
                users.Close();
            }
            AccpacUser closed = null;
            // After Close, a read throws instead of returning a code.
            Assert.Throws<ApplicationException>(() => users.GetGE("", ref closed));
        }
    }
}
