using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using LansaTra.AccpacAPI;
using Xunit;

namespace LansaTra.AccpacAPI.Tests
{
    /// <summary>
    /// Without enhanced security, AccpacUsers takes the authentication method from site\winuser
    /// and phone and e-mails from site\users2 under the shared data folder.
    /// </summary>
    public class SiteFilesTests
    {
        private static string Install()
        {
            // Enhanced security is off, so the method and phone in the user list must not show up.
            // The "api-phone" value lets the tests check that.
            string data = TestEnvironment.Install("7.1", false);
            TestEnvironment.WriteUsers(
                "ADMIN|Administrator|1|0|ENG|ADMINPW|0|api-phone|api@example.com||||",
                "USER1|First User|0|0|ENG|PASS1|0|||||");
            Directory.CreateDirectory(Path.Combine(data, "site"));
            return data;
        }

        private static string Field(string value, int width)
        {
            // Fields are fixed-width and padded with spaces. PadRight never shortens a value, so
            // an overlong value would change the record length.
            return value.PadRight(width);
        }

        // an ISAM file: a 2-byte little-endian record length, then the records
        private static void WriteIsam(string data, string name, int recordLength, params byte[][] records)
        {
            using (var stream = File.Create(Path.Combine(data, "site", name)))
            {
                stream.Write(BitConverter.GetBytes((ushort)recordLength), 0, 2);
                foreach (byte[] record in records)
                {
                    // Every record must be exactly recordLength bytes, or later records are read
                    // out of alignment.
                    Assert.Equal(recordLength, record.Length);
                    stream.Write(record, 0, record.Length);
                }
            }
        }

        private static byte[] Winuser(string userId, ushort authentication)
        {
            // The text is 8 + 15 + 256 = 279 bytes and the 2-byte method follows, making 281. That
            // holds because the values are ASCII, one byte per character.
            byte[] text = Encoding.Default.GetBytes(Field(userId, 8) + Field("CORP", 15) + Field("win" + userId, 256));
            byte[] record = new byte[text.Length + 2];
            text.CopyTo(record, 0);
            BitConverter.GetBytes(authentication).CopyTo(record, text.Length);
            return record;
        }

        private static byte[] Users2(string userId, string phone, string email1, string email2)
        {
            // The widths add up to 8 + 30 + 50 + 50 = 138 bytes.
            return Encoding.Default.GetBytes(Field(userId, 8) + Field(phone, 30) + Field(email1, 50) + Field(email2, 50));
        }

        [Fact]
        public void UsersTakeAuthenticationPhoneAndEmailsFromTheSiteFiles()
        {
            string data = Install();
            // Method 3 reads back as Both and 2 as Windows.
            WriteIsam(data, "winuser", 281, Winuser("ADMIN", 3), Winuser("USER1", 2));
            WriteIsam(data, "users2", 138, Users2("ADMIN", "555-0199", "admin@example.com", "boss@example.com"));

            Dictionary<string, AccpacUser> users = AccpacUsers.GetUsers();

            Assert.Equal(2, users.Count);
            AccpacUser admin = users["ADMIN"];
            Assert.Equal("Administrator", admin.UserName);
            Assert.Equal(AccpacUserAuthenticationMethod.Both, admin.AuthenticationMethod);
            Assert.Equal(new[] { "555-0199", "admin@example.com", "boss@example.com" }, new[] { admin.PhoneNumber, admin.Email1, admin.Email2 });
            // USER1 has no users2 record
            Assert.Equal(AccpacUserAuthenticationMethod.Windows, users["USER1"].AuthenticationMethod);
            Assert.Equal(new[] { "", "", "" }, new[] { users["USER1"].PhoneNumber, users["USER1"].Email1, users["USER1"].Email2 });

            AccpacUsers accUsers = new AccpacUsers();
            Assert.Equal(0, accUsers.Open(IntPtr.Zero));
            AccpacUser user = null;
            // Get on an opened store also merges in the users2 fields.
            Assert.Equal(0, accUsers.Get("ADMIN", ref user));
            accUsers.Close();
            Assert.Equal("boss@example.com", user.Email2);
        }

        [Fact]
        public void WithoutAUsers2FileOrAWinuserRecordUsersAreStillListed()
        {
            string data = Install();
            // Method 1 maps to the ERP's own sign-on. With no users2 file, phone and e-mails are
            // "".
            WriteIsam(data, "winuser", 281, Winuser("ADMIN", 1));

            Dictionary<string, AccpacUser> users = AccpacUsers.GetUsers();

            AccpacUser admin = users["ADMIN"];
            Assert.Equal(AccpacUserAuthenticationMethod.Sage300, admin.AuthenticationMethod);
            Assert.Equal(new[] { "", "", "" }, new[] { admin.PhoneNumber, admin.Email1, admin.Email2 });
            // USER1 has no winuser record
            Assert.Equal(AccpacUserAuthenticationMethod.Sage300, users["USER1"].AuthenticationMethod);
        }

        [Fact]
        public void WithoutAWinuserFileOpenFails()
        {
            Install();
            AccpacUsers users = new AccpacUsers();
            // Without a winuser file Open returns RetOpenError, and GetUsers gives an empty
            // dictionary rather than null.
            Assert.Equal((int)AccpacConstants.AccpacReturnCodes.RetOpenError, users.Open(IntPtr.Zero));
            Assert.Empty(AccpacUsers.GetUsers());
        }
    }
}
