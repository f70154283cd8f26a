/*
 * Reads and validates users of the Accpac system through the native a4wapi.dll user API, with some
 * user details read from ISAM files in certain configurations. Open chooses how records are read:
 * on enhanced-security installs it uses the native API with the V1 or V2 record layout, depending
 * on version; otherwise it also opens the site winuser and users2 ISAM files. Get, GetGE and
 * GetNext then marshal a request struct into a byte buffer, let the native call fill it, and
 * decode it through GetUserData. The static GetUsers overloads drive Open, GetGE, a GetNext loop
 * and Close to build a dictionary keyed by user id. The static validation, token and lookup
 * helpers copy space-padded or NUL-terminated ANSI buffers into unmanaged memory and free it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace LansaTra.AccpacAPI
{
    // Accpac user
    public class AccpacUsers
    {
        // User API version
        private enum UserAPIVersion
        {
            /// <summary>
            /// V1 is the zero value, so a new instance reads and writes V1 buffers until Open sets
            /// the version.
            /// </summary>
            V1 = 0,
            V2 = 1
        }
        /// <summary>
        /// Selects which record layout Get, GetGE and GetNext marshal, and which decoder
        /// GetUserData runs; Open assigns it on every successful path.
        /// </summary>
        private UserAPIVersion _apiVersion;

        // user structure passed between managed & unmanaged code
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct UserStructV1
        {
            /// <summary>
            /// With Pack = 1 the fields are contiguous: wSize at offset 0, user id at 2, name at
            /// 10, unused bytes at 70, account type at 78, status at 80 and language at 82, for a
            /// total of 2+8+60+8+2+2+3 = 85 bytes.
            /// </summary>
            public UInt16 wSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_USERID)]
            public byte[] bUserID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_USERNAME)]
            public byte[] bUserName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_USERS_NOTUSED1)]
            public byte[] bBufUnused;
            public UInt16 wAcctType;
            public UInt16 wAcctStatus;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_LANGID)]
            public byte[] bLanguageID;
        }
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct UserStructV2
        {
            /// <summary>
            /// This layout is the V1 layout followed by align1 at 85, wAuthMethod at 86, phone at
            /// 88, Email1 at 118 and Email2 at 168, for 85+1+2+30+50+50 = 218 bytes in all.
            /// </summary>
            public UInt16 wSize;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_USERID)]
            public byte[] bUserID;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_USERNAME)]
            public byte[] bUserName;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_USERS_NOTUSED1)]
            public byte[] bBufUnused;
            public UInt16 wAcctType;
            public UInt16 wAcctStatus;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_LANGID)]
            public byte[] bLanguageID;
            /// <summary>
            /// This single byte moves wAuthMethod from offset 85 to 86; without it every later
            /// field would be read one byte early.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
            public byte[] align1;
            public UInt16 wAuthMethod;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_PHONE_NUMBER)]
            public byte[] bPhoneNumber;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_EMAIL)]
            public byte[] bEmail1;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SIZEOF_EMAIL)]
            public byte[] bEmail2;
        }
        // sizes of the structure members
        public const UInt16 SIZEOF_USERID = 8;
        /// <summary>
        /// Used only as the space-padded width of passwords sent to usrValidate and
        /// usrValidateToToken.
        /// </summary>
        public const UInt16 SIZEOF_PASSWORD = 64;
        public const UInt16 SIZEOF_USERNAME = 60;
        public const UInt16 SIZEOF_LANGID = 3;
        public const UInt16 SIZEOF_DOMAIN = 15;
        public const UInt16 SIZEOF_WINDOWS_USERID = 256;
        public const UInt16 SIZEOF_WINDOWS_PASSWORD = 256;
        public const UInt16 SIZEOF_PHONE_NUMBER = 30;
        public const UInt16 SIZEOF_EMAIL = 50;
        /// <summary>
        /// Width of the bBufUnused field in both layouts; it keeps wAcctType at offset 78.
        /// </summary>
        private const UInt16 SIZEOF_USERS_NOTUSED1 = 8;

        /// <summary>
        /// Set by Open: true when user records come from the native API but Windows and contact
        /// details come from the ISAM files, false when the native record alone is decoded.
        /// </summary>
        public bool _useIsam;
        /// <summary>
        /// Native user handle filled by usrOpen or usrOpenByToken; zero means closed, and _isOpen,
        /// Close and the finalizer all test it.
        /// </summary>
        private UInt32 _handleUser;
        /// <summary>
        /// Open in the ISAM mode only, then read by getWinuserRecord for the authentication-method
        /// word.
        /// </summary>
        private AccpacISAM isamWinuser;
        /// <summary>
        /// Stays null when the users2 file does not exist; getUser2Record then reports success with
        /// blank phone and e-mail values.
        /// </summary>
        private AccpacISAM isamUsers2;

        // unmanaged code DLL
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrValidate(int reserved, IntPtr userid, IntPtr pw);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrWinUsersExist(int reserved);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrValidateWinUser(int reserved, IntPtr domain, IntPtr winuserid, IntPtr pw);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrGetUserID(int reserved, IntPtr domain, IntPtr winuserid, IntPtr userid); 
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrOpen(int reserved, ref UInt32 handle);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrClose(UInt32 handle);
        /// <summary>
        /// usrGet, usrGetGE and usrGetNext take the whole record buffer: the caller puts wSize and
        /// the key user id in it, and on success the same array holds the returned record.
        /// </summary>
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrGet(UInt32 handle, Byte[] buff);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrGetGE(UInt32 handle, Byte[] buff);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrGetNext(UInt32 handle, Byte[] buff);
        /// <summary>
        /// The token returned through pToken is passed to usrOpenByToken and released with
        /// usrReleaseToken.
        /// </summary>
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrValidateToToken(IntPtr userid, IntPtr pw, out IntPtr pToken);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrValidateSQLToToken(IntPtr loginName, IntPtr pw, out IntPtr pToken);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrReleaseToken(IntPtr token);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int usrOpenByToken(IntPtr token, out UInt32 handle);

        // standalone method to retrieve all users
        public static Dictionary<string, AccpacUser> GetUsers()
        {
            // ensure that Accpac is installed
            AccpacConfig config = AccpacConfig.GetInstance();
            // null signals that no install was found; an install whose Open fails instead yields
            // an empty dictionary.
            if (!config.IsInstalled)
                return null;

            // prepare user list
            Dictionary<string, AccpacUser> userList = new Dictionary<string, AccpacUser>();
            // Each call uses its own instance, so the handle and ISAM files opened here belong to
            // this method and are closed in the finally block.
            AccpacUsers users = new AccpacUsers();
            try
            {
                AccpacUser user = null; 

                // open Accpac user
                int rc = users.Open(IntPtr.Zero);
                // When Open does not succeed the block is skipped and the empty userList is
                // returned, not null.
                if (rc == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                {
                    // get the next user
                    rc = users.GetGE(String.Empty, ref user);
                    // The scan stops on the first non-success code; RetEOF counts as a normal end,
                    // and any other code makes the method return null.
                    while (rc == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    {
                        // Two records with the same UserId make Dictionary.Add throw
                        // ArgumentException, which the catch below turns into a logged error and a
                        // null result.
                        userList.Add(user.UserId, user);
                        // GetUserData builds a new AccpacUser on each read, so the entry already
                        // added keeps its own object, while the ref variable moves on to the next
                        // record.
                        rc = users.GetNext(ref user);
                    }

                    // last user
                    if (rc == (int)AccpacConstants.AccpacReturnCodes.RetEOF)
                        rc = (int)AccpacConstants.AccpacReturnCodes.RetSuccess;
                    else
                        return null;

                    // close Accpac user
                    users.Close();
                }
            }
            catch (Exception e)
            {
                Logger.LogError("GetUsers: Error = " + e.Message);
                return null;
            }
            finally
            {
                // Close can run a second time after the in-try Close because it only calls
                // usrClose for a non-zero handle and nulls the ISAM fields after closing them.
                users.Close();
            }
            return userList;
        }
        // standalone method to retrieve all users using user credentials.
        // using this function is needed if enhanced security is enabled and
        // Accpac is v7.1 or higher because it uses the usrOpenByToken API
        // function.
        public static Dictionary<string, AccpacUser> GetUsers(string sUserID, string sPassword)
        {
            // ensure that Accpac is installed
            AccpacConfig config = AccpacConfig.GetInstance();
            if (!config.IsInstalled)
                return null;

            // prepare user list
            Dictionary<string, AccpacUser> userList = new Dictionary<string, AccpacUser>();
            AccpacUsers users = new AccpacUsers();
            try
            {
                AccpacUser user = null;
                IntPtr intptrToken = IntPtr.Zero;

                // Because && binds tighter than ||, version 7.0 gives false, while 7.1 and 8.0
                // give true; a token is requested only in the true case and only when both
                // credentials are non-empty.
                if (((config.VersionMajor == 7) && (config.VersionMinor >= 1) || (config.VersionMajor > 7)) && 
                    !String.IsNullOrEmpty(sUserID) && !String.IsNullOrEmpty(sPassword))
                {
                    // On failure nothing has been opened yet, so returning here leaves only the
                    // finally Close, which does nothing on a zero handle.
                    int rc = GetUserTokenForUser(sUserID, sPassword, out intptrToken);
                    if (rc != (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    {
                        Logger.LogError("GetUsers: Invalid user credentials");
                        return null;
                    }
                }

                // open Accpac user
                int rc2 = users.Open(intptrToken);
                
                // The token is needed only while the handle is opened, so it is released right
                // after Open, whatever Open returned.
                if (intptrToken != IntPtr.Zero)
                {
                    FreeUserToken(intptrToken);
                    intptrToken = IntPtr.Zero;
                }

                // The remaining steps match the parameterless GetUsers: a GetGE start, a GetNext
                // loop, RetEOF as normal end and null on any other code.
                if (rc2 == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                {
                    // get the next user
                    rc2 = users.GetGE(String.Empty, ref user);
                    while (rc2 == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    {
                        userList.Add(user.UserId, user);
                        rc2 = users.GetNext(ref user);
                    }

                    // last user
                    if (rc2 == (int)AccpacConstants.AccpacReturnCodes.RetEOF)
                        rc2 = (int)AccpacConstants.AccpacReturnCodes.RetSuccess;
                    else
                        return null;

                    // close Accpac user
                    users.Close();
                }
            }
            catch (Exception e)
            {
                Logger.LogError("GetUsers: Error = " + e.Message);
                return null;
            }
            finally
            {
                users.Close();
            }
            return userList;
        }

        // use this function to validate user credentials
        public static int ValidateUser(string sUserId, string sPassword)
        {
            // Ids longer than eight characters are refused with -1 before any padding, which also
            // keeps the padding count below from going negative.
            if (sUserId.Length > SIZEOF_USERID)
                return -1;
            AccpacConfig config = AccpacConfig.GetInstance();
            // Without increased password complexity the password is sent uppercased, so "secret"
            // and "SECRET" reach usrValidate as the same bytes.
            string sP = (config.SupportsIncreasedPasswordComplexity) ? sPassword : sPassword.ToUpper();
            // Fields are padded with spaces to their fixed width: "ADMIN" gets three spaces to
            // fill eight characters, and a password is padded to 64 characters.
            byte[] baUserId = Encode.StringToMultiByte(sUserId + new string(' ', SIZEOF_USERID - sUserId.Length));
            byte[] baPassword = Encode.StringToMultiByte(sP + new string(' ', SIZEOF_PASSWORD - sP.Length));
            // The unmanaged buffers are sized from the encoded byte arrays and always freed in the
            // finally block, even when the native call throws.
            IntPtr ipUserID = Marshal.AllocHGlobal(baUserId.Length);
            IntPtr ipPassword = Marshal.AllocHGlobal(baPassword.Length);
            try
            {
                Marshal.Copy(baUserId, 0, ipUserID, baUserId.Length);
                Marshal.Copy(baPassword, 0, ipPassword, baPassword.Length);
                // The native return code is passed through unchanged; only an exception is mapped
                // to -1.
                return (usrValidate(0, ipUserID, ipPassword));
            }
            catch
            {
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(ipUserID);
                Marshal.FreeHGlobal(ipPassword);
            }
        }
        // use this function to validate Windows user credentials
        public static int ValidateWinUser(string sDomain, string sWindowsUserId, string sPassword)
        {
            // Domain, Windows user id and password are padded to 15, 256 and 256 characters; a
            // longer input gives new string a negative count, which throws here before the try is
            // entered.
            byte[] baDomain = Encode.StringToMultiByte(sDomain + new string(' ', SIZEOF_DOMAIN - sDomain.Length));
            byte[] baWindowsUserId = Encode.StringToMultiByte(sWindowsUserId + new string(' ', SIZEOF_WINDOWS_USERID - sWindowsUserId.Length));
            byte[] baWindowsPassword = Encode.StringToMultiByte(sPassword + new string(' ', SIZEOF_WINDOWS_PASSWORD - sPassword.Length));
            IntPtr ipDomain = Marshal.AllocHGlobal(baDomain.Length);
            IntPtr ipWindowsUserId = Marshal.AllocHGlobal(baWindowsUserId.Length);
            IntPtr ipWindowsPassword = Marshal.AllocHGlobal(baWindowsPassword.Length);
            try
            {
                Marshal.Copy(baDomain, 0, ipDomain, baDomain.Length);
                Marshal.Copy(baWindowsUserId, 0, ipWindowsUserId, baWindowsUserId.Length);
                Marshal.Copy(baWindowsPassword, 0, ipWindowsPassword, baWindowsPassword.Length);
                return (usrValidateWinUser(0, ipDomain, ipWindowsUserId, ipWindowsPassword));
            }
            catch
            {
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(ipDomain);
                Marshal.FreeHGlobal(ipWindowsUserId);
                Marshal.FreeHGlobal(ipWindowsPassword);
            }
        }
        // use this function to verify if there are Windows users configured
        public static int WindowsUsersExist(out bool bWindowsUsersExist)
        {
            try
            {
                // Any non-zero native result counts as true; only a missing DLL is caught, giving
                // false and -1, while success returns 0.
                bWindowsUsersExist = (usrWinUsersExist(0) != 0);
            }
            catch (DllNotFoundException)
            {
                bWindowsUsersExist = false;
                return -1;
            }
            return 0;
        }
        // use this function to retrieve the Accpac user id using a windows user and domain
        public static int GetUserID(string sDomain, string sWindowsUserId, out string sUserId)
        {
            byte[] baDomain = Encode.StringToMultiByte(sDomain + new string(' ', SIZEOF_DOMAIN - sDomain.Length));
            byte[] baWindowsUserId = Encode.StringToMultiByte(sWindowsUserId + new string(' ', SIZEOF_WINDOWS_USERID - sWindowsUserId.Length));
            // The output field starts as eight spaces so the native call has a full-width buffer
            // to write the Accpac user id into.
            byte[] baUserID = Encode.StringToMultiByte(new string(' ', SIZEOF_USERID));
            IntPtr ipDomain = Marshal.AllocHGlobal(baDomain.Length);
            IntPtr ipWindowsUserId = Marshal.AllocHGlobal(baWindowsUserId.Length);
            IntPtr ipUserID = Marshal.AllocHGlobal(baUserID.Length);
            try
            {
                Marshal.Copy(baDomain, 0, ipDomain, baDomain.Length);
                Marshal.Copy(baWindowsUserId, 0, ipWindowsUserId, baWindowsUserId.Length);
                Marshal.Copy(baUserID, 0, ipUserID, baUserID.Length);
                int rc = usrGetUserID(0, ipDomain, ipWindowsUserId, ipUserID);
                if (rc == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                {
                    // The unmanaged buffer is copied back byte by byte and trailing padding is
                    // trimmed; on failure sUserId is empty and the native code is returned.
                    for (int i = 0; i < baUserID.Length; i++)
                        baUserID[i] = Marshal.ReadByte(ipUserID, i);
                    sUserId = Encode.MultiByteToString(baUserID).TrimEnd();
                }
                else
                    sUserId = String.Empty;
                return (rc);
            }
            catch (DllNotFoundException)
            {
                sUserId = String.Empty;
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(ipDomain);
                Marshal.FreeHGlobal(ipWindowsUserId);
                Marshal.FreeHGlobal(ipUserID);
            }
        }
        // use this function to retrieve a user token given a user pair
        public static int GetUserTokenForUser(string sUserId, string sPassword, out IntPtr intptrToken)
        {
            // The token is cleared first so that every return path, including -1, leaves it zero
            // unless the native call set it.
            intptrToken = IntPtr.Zero;
            if (sUserId.Length > SIZEOF_USERID)
                return -1;
            // Unlike ValidateUser, the password here is padded as given with no uppercasing, and
            // it must be at most 64 characters.
            byte[] baUserId = Encode.StringToMultiByte(sUserId + new string(' ', SIZEOF_USERID - sUserId.Length));
            byte[] baPassword = Encode.StringToMultiByte(sPassword + new string(' ', SIZEOF_PASSWORD - sPassword.Length));
            IntPtr ipUserID = Marshal.AllocHGlobal(baUserId.Length);
            IntPtr ipPassword = Marshal.AllocHGlobal(baPassword.Length);
            try
            {
                Marshal.Copy(baUserId, 0, ipUserID, baUserId.Length);
                Marshal.Copy(baPassword, 0, ipPassword, baPassword.Length);
                // The out token is assigned by the native call; a non-zero token must later go to
                // FreeUserToken.
                return (usrValidateToToken(ipUserID, ipPassword, out intptrToken));
            }
            catch
            {
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(ipUserID);
                Marshal.FreeHGlobal(ipPassword);
            }
        }
        // use this function to retrieve a user token given a SQL login name and password
        public static int GetUserTokenForSQLLogin(string sLoginId, string sPassword, out IntPtr intptrToken)
        {
            intptrToken = IntPtr.Zero;
            // SQL login values are sent NUL-terminated at their own length rather than
            // space-padded to a fixed width.
            byte[] baLoginId = Encode.StringToMultiByte(sLoginId + (char)0);
            Byte[] baPassword = Encode.StringToMultiByte(sPassword + (char)0);
            IntPtr ipLoginId = Marshal.AllocHGlobal(baLoginId.Length);
            IntPtr ipPassword = Marshal.AllocHGlobal(baPassword.Length);
            try
            {
                Marshal.Copy(baLoginId, 0, ipLoginId, baLoginId.Length);
                Marshal.Copy(baPassword, 0, ipPassword, baPassword.Length);
                return (usrValidateSQLToToken(ipLoginId, ipPassword, out intptrToken));
            }
            catch
            {
                return -1;
            }
            finally
            {
                Marshal.FreeHGlobal(ipLoginId);
                Marshal.FreeHGlobal(ipPassword);
            }
        }
        // use this function to free up all used resources of a previously acquired user token
        public static int FreeUserToken(IntPtr intptrToken)
        {
            // Returns the native code from releasing the token; GetUsers(string, string) uses this
            // right after Open.
            return (usrReleaseToken(intptrToken));
        }

        // constructor
        public AccpacUsers()
        {
            // A zero handle marks the instance as closed, which Open requires before it will
            // proceed.
            _handleUser = 0;
        }
        // destructor
        ~AccpacUsers()
        {
            // Releases the native handle and ISAM files if Close was never called, using the same
            // steps as Close.
            if (_handleUser != 0)
            {
                usrClose(_handleUser);
                _handleUser = 0;
            }
            isamWinuser?.Close();
            isamWinuser = null;
            isamUsers2?.Close();
            isamUsers2 = null;
        }

        private bool _isOpen
        {
            // Only the native handle is tested; ISAM files are opened only after a successful
            // native open.
            get { return _handleUser != 0; }
        }
        // access Accpac user
        public int Open(IntPtr userToken)
        {
            // Reopening an open instance is refused with an exception rather than leaking the
            // earlier handle.
            if (_isOpen)
                throw(new ApplicationException("users is already open"));
            try
            {
                AccpacConfig config = AccpacConfig.GetInstance();
                if (!config.IsInstalled)
                    return -1;

                // Same version rule as in GetUsers: 7.1 and above, for example 7.1 or 8.0, is
                // true; 7.0 and 6.x are false.
                bool bIsVersion71OrHigher = ((config.VersionMajor == 7) && (config.VersionMinor >= 1) 
                    || (config.VersionMajor > 7));
                int rc;

                // if v7.1 or higher and token has been provided, use usrOpenByToken
                if (bIsVersion71OrHigher)
                {
                    // A token is used only on 7.1 or higher; a zero token, or an older version,
                    // falls back to usrOpen.
                    if (userToken == IntPtr.Zero)
                        rc = usrOpen(0, ref _handleUser);
                    else
                        rc = usrOpenByToken(userToken, out _handleUser);
                }
                else
                    rc = usrOpen(0, ref _handleUser);

                if (rc != (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    return rc;

                // With enhanced security every field comes from the native record: V2 on 7.1 or
                // higher, otherwise V1 with blank contact details.
                if (config.SupportsEnhancedSecurity)
                {
                    _useIsam = false;
                    if (bIsVersion71OrHigher)
                        _apiVersion = UserAPIVersion.V2;
                    else
                        _apiVersion = UserAPIVersion.V1;
                    return 0;
                }

                // Without enhanced security the native record is read as V1 and supplemented from
                // the winuser and users2 ISAM files under the shared data path.
                _useIsam = true;

                isamWinuser = new AccpacISAM(0, SIZEOF_USERID);
                // A missing or failing winuser file makes Open fail; users2 is tried only once
                // winuser has opened.
                rc = isamWinuser.Open(Path.Combine(config.SharedDataPath, "site\\winuser"), 0);
                if (rc == (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS)
                {
                    isamUsers2 = new AccpacISAM(0, SIZEOF_USERID);
                    rc = isamUsers2.Open(Path.Combine(config.SharedDataPath, "site\\users2"), 0);
                    // A missing users2 file is accepted and isamUsers2 is left null; any other
                    // users2 failure falls through to the open-error path.
                    if (rc == (int)AccpacISAM.AccpacISamReturnCodes.ISAM_FILE_NOT_FOUND)
                    {
                        rc = (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS;
                        isamUsers2 = null;
                    }
                }
                // Both the users2-missing case and a full success reach here with SUCCESS and
                // select the V1 layout.
                if (rc == (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS)
                {
                    _apiVersion = UserAPIVersion.V1;
                    return 0;
                }
                // Any ISAM failure is reported as RetOpenError, and Close releases the native
                // handle and any file already opened.
                rc = (int)AccpacConstants.AccpacReturnCodes.RetOpenError;
                Close();
                return rc;
            }
            catch (DllNotFoundException)
            {
                return -1;
            }
        }
        // close Accpac user
        public void Close()
        {
            try
            {
                // Each resource is released only if present, so Close can be called repeatedly or
                // on a partly opened instance.
                if (_handleUser != 0)
                {
                    usrClose(_handleUser);
                    _handleUser = 0;
                }
                isamWinuser?.Close();
                isamWinuser = null;
                isamUsers2?.Close();
                isamUsers2 = null;
            }
            catch (DllNotFoundException)
            {
            }
        }
        // convert a structure to bytes
        private Byte[] StructToBytes<T>(T str)
        {
            // The buffer length is the marshaled size of T, 85 bytes for UserStructV1 and 218 for
            // UserStructV2.
            int size = Marshal.SizeOf(typeof(T));
            Byte[] arr = new Byte[size];
            IntPtr ipStruct = IntPtr.Zero;

            try
            {
                ipStruct = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(str, ipStruct, true);
                Marshal.Copy(ipStruct, arr, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ipStruct);
            }
            return arr;
        }
        // convert bytes to a structure
        private T StructFromBytes<T>(Byte[] arr) where T : new()
        {
            // The array must hold at least Marshal.SizeOf(T) bytes; buffers made by StructToBytes
            // for the same T always do.
            T str = new T();

            int size = Marshal.SizeOf(typeof(T));
            IntPtr ipStruct = IntPtr.Zero;

            try
            {
                ipStruct = Marshal.AllocHGlobal(size);
                Marshal.Copy(arr, 0, ipStruct, size);
                str = (T)Marshal.PtrToStructure(ipStruct, str.GetType());
            }
            finally
            {
                Marshal.FreeHGlobal(ipStruct);
            }
            return str;
        }
        // extract the user info to the structure
        private void extractUserV1Record(byte[] buff, AccpacUser user)
        {
            // Fixed-width byte fields are decoded with Encode.MultiByteToString and right-trimmed,
            // so a padded "ADMIN   " becomes "ADMIN".
            var v = StructFromBytes<UserStructV1>(buff);

            user.UserId = Encode.MultiByteToString(v.bUserID).TrimEnd();
            user.UserName = Encode.MultiByteToString(v.bUserName).TrimEnd();

            // Account type 0 is Normal, 1 Administrator and 2 TimeCard; any other value also maps
            // to Normal.
            switch (v.wAcctType)
            {
                case 0:
                    user.AccountType = AccpacUserAccountType.Normal;
                    break;

                case 1:
                    user.AccountType = AccpacUserAccountType.Administrator;
                    break;

                case 2:
                    user.AccountType = AccpacUserAccountType.TimeCard;
                    break;

                default:
                    user.AccountType = AccpacUserAccountType.Normal;
                    break;
            }

            // Only status 0 is Active; every other value, such as 1, is Inactive.
            switch (v.wAcctStatus)
            {
                case 0:
                    user.AccountStatus = AccpacUserAccountStatus.Active;
                    break;

                default:
                    user.AccountStatus = AccpacUserAccountStatus.Inactive;
                    break;
            }

            user.LanguageId = Encode.MultiByteToString(v.bLanguageID).TrimEnd();
        }
        // extract user2 info from instance variable 'isamUsers2'  
        private int getUser2Record(string userId, AccpacUser user)
        {
            // Contact fields are blanked first, so a missing file or record still leaves empty
            // strings instead of earlier values.
            user.PhoneNumber = "";
            user.Email1 = "";
            user.Email2 = "";

            // No users2 file is treated as success, leaving the blanks.
            if (isamUsers2 == null)
                return ((int)AccpacISAM.AccpacISamReturnCodes.SUCCESS);

            int rc = isamUsers2.Get(userId);
            // A user without a users2 record is also success with blank contact fields; other
            // codes go back to the caller.
            if (rc == (int)AccpacISAM.AccpacISamReturnCodes.ISAM_NO_RECORD)
                return ((int)AccpacISAM.AccpacISamReturnCodes.SUCCESS);
            if (rc == (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS)
                extractUser2Record(isamUsers2.dataValue, user);
            return (rc);
        }
        // extract the user2 info to the structure
        private void extractUser2Record(byte[] buffer, AccpacUser user)
        {
            // The users2 record is read at fixed offsets: user id 0-7, phone 8-37, Email1 38-87
            // and Email2 88-137, each decoded with Encoding.Default and right-trimmed.
            int i = SIZEOF_USERID;
            user.PhoneNumber = System.Text.Encoding.Default.GetString(buffer, i, SIZEOF_PHONE_NUMBER).TrimEnd();
            i += SIZEOF_PHONE_NUMBER;
            user.Email1 = System.Text.Encoding.Default.GetString(buffer, i, SIZEOF_EMAIL).TrimEnd();
            i += SIZEOF_EMAIL;
            user.Email2 = System.Text.Encoding.Default.GetString(buffer, i, SIZEOF_EMAIL).TrimEnd();
        }
        // extract winuser info from instance variable 'isamWinUser'  
        private int getWinuserRecord(string userId, AccpacUser user)
        {
            // No winuser record counts as success and leaves AuthenticationMethod at the new
            // AccpacUser's initial value.
            int rc =  isamWinuser.Get(userId);
            if (rc == (int)AccpacISAM.AccpacISamReturnCodes.ISAM_NO_RECORD)
                return ((int)AccpacISAM.AccpacISamReturnCodes.SUCCESS);
            if (rc == (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS)
                extractWinuserRecord(isamWinuser.dataValue, user);
            return (rc);
        }
        // extract the authentication method from the buffer   
        private void extractWinuserRecord(byte[] buffer, AccpacUser user)
        {
            // The authentication word follows the user id, domain and Windows user id, at offset 8
            // + 15 + 256 = 279, and BitConverter reads it in machine byte order.
            int i = SIZEOF_USERID;
            i += SIZEOF_DOMAIN;
            i += SIZEOF_WINDOWS_USERID;
            UInt16 wAuthMethod = BitConverter.ToUInt16(buffer, i);
            // Bit 0x1 selects Sage300 and bit 0x2 Windows: 3 gives Both, 2 gives Windows, 1 gives
            // Sage300, and 0 also falls back to Sage300.
            bool bSage300 = ((wAuthMethod & 0x1) != 0);
            bool bWindows = ((wAuthMethod & 0x2) != 0);
            if (bSage300 && bWindows)
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Both;
            else if (bWindows)
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Windows;
            else
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Sage300;
        }
        // extract the user info to the structure
        private void extractUserV2Record(byte[] buff, AccpacUser user)
        {
            // The V2 decode repeats the V1 type, status and language mapping, then reads the
            // authentication bits and contact fields from the same native record.
            var v = StructFromBytes<UserStructV2>(buff);

            user.UserId = Encode.MultiByteToString(v.bUserID).TrimEnd();
            user.UserName = Encode.MultiByteToString(v.bUserName).TrimEnd();

            switch (v.wAcctType)
            {
                case 0:
                    user.AccountType = AccpacUserAccountType.Normal;
                    break;

                case 1:
                    user.AccountType = AccpacUserAccountType.Administrator;
                    break;

                case 2:
                    user.AccountType = AccpacUserAccountType.TimeCard;
                    break;

                default:
                    user.AccountType = AccpacUserAccountType.Normal;
                    break;
            }

            switch (v.wAcctStatus)
            {
                case 0:
                    user.AccountStatus = AccpacUserAccountStatus.Active;
                    break;

                default:
                    user.AccountStatus = AccpacUserAccountStatus.Inactive;
                    break;
            }

            user.LanguageId = Encode.MultiByteToString(v.bLanguageID).TrimEnd();

            // The bit rule matches extractWinuserRecord: 3 is Both, 2 Windows, and 1 or 0 Sage300.
            bool bSage300 = ((v.wAuthMethod & 0x1) != 0);
            bool bWindows = ((v.wAuthMethod & 0x2) != 0);
            if (bSage300 && bWindows)
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Both;
            else if (bWindows)
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Windows;
            else
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Sage300;

            // Phone and e-mail come straight from the native record here, so the users2 file is
            // not consulted in this mode.
            user.PhoneNumber = Encode.MultiByteToString(v.bPhoneNumber).TrimEnd();
            user.Email1 = Encode.MultiByteToString(v.bEmail1).TrimEnd();
            user.Email2 = Encode.MultiByteToString(v.bEmail2).TrimEnd();
        }
        // extract the user info from the byte entity using the instance variables
        private int GetUserData(byte[] buff, ref AccpacUser user)
        {
            int rc = (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS;
            // A fresh object replaces whatever the caller passed, so earlier results held
            // elsewhere are not overwritten.
            user = new AccpacUser();

            // In the ISAM mode the winuser lookup runs before users2, and a non-success code from
            // winuser skips the users2 lookup.
            if (_useIsam)
            {
                extractUserV1Record(buff, user);
                rc = getWinuserRecord(user.UserId, user);
                if (rc != (int)AccpacISAM.AccpacISamReturnCodes.SUCCESS)
                    return (rc);
                rc = getUser2Record(user.UserId, user);
                return (rc);
            }

            // On pre-7.1 enhanced-security installs the V1 record has no contact or authentication
            // fields, so they are set to blanks and Sage300.
            if (_apiVersion == UserAPIVersion.V1)
            {
                extractUserV1Record(buff, user);
                user.PhoneNumber = "";
                user.Email1 = "";
                user.Email2 = "";
                user.AuthenticationMethod = AccpacUserAuthenticationMethod.Sage300;
            }
            else
                extractUserV2Record(buff, user);
            return (rc);
        }


        // get Accpac user
        public int Get(string sUserId, ref AccpacUser user)
        {
            if (!_isOpen)
                throw(new ApplicationException("users not open"));
            try
            {
                byte[] buff;
                int rc;
                if (_apiVersion == UserAPIVersion.V1)
                {
                    UserStructV1 u = new UserStructV1();
                    // wSize carries the byte count of the chosen layout, 85 for V1 or 218 for V2,
                    // and bUserID the id padded with PadRight to eight characters as the key.
                    u.wSize = (UInt16)System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserStructV1));
                    u.bUserID = Encode.StringToMultiByte(sUserId.PadRight(SIZEOF_USERID));
                    buff = StructToBytes(u);
                }
                else
                {
                    UserStructV2 u = new UserStructV2();
                    u.wSize = (UInt16)System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserStructV2));
                    u.bUserID = Encode.StringToMultiByte(sUserId.PadRight(SIZEOF_USERID));
                    buff = StructToBytes(u);
                }
                // The native call fills buff in place; it is decoded only on RetSuccess, otherwise
                // the native code is returned unchanged.
                rc = usrGet(_handleUser, buff);
                if (rc == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    rc = GetUserData(buff, ref user);
                return (rc);
            }
            catch (DllNotFoundException)
            {
                return -1;
            }
        }
        // get Accpac user
        public int GetGE(string sUserId, ref AccpacUser user)
        {
            if (!_isOpen)
                throw (new ApplicationException("users not open"));
            try
            {
                byte[] buff;
                int rc;
                if (_apiVersion == UserAPIVersion.V1)
                {
                    UserStructV1 u = new UserStructV1();
                    u.wSize = (UInt16)System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserStructV1));
                    u.bUserID = Encode.StringToMultiByte(sUserId.PadRight(SIZEOF_USERID));
                    buff = StructToBytes(u);
                }
                else
                {
                    UserStructV2 u = new UserStructV2();
                    u.wSize = (UInt16)System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserStructV2));
                    u.bUserID = Encode.StringToMultiByte(sUserId.PadRight(SIZEOF_USERID));
                    buff = StructToBytes(u);
                }
                // Like Get but with usrGetGE, which reads from the record whose key is greater
                // than or equal to the padded id; GetUsers uses it to start its scan.
                rc = usrGetGE(_handleUser, buff);
                if (rc == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    rc = GetUserData(buff, ref user);
                return (rc);
            }
            catch (DllNotFoundException)
            {
                return -1;
            }
        }
        // get next Accpac user
        public int GetNext(ref AccpacUser user)
        {
            try
            {
                byte[] buff;
                int rc;
                if (_apiVersion == UserAPIVersion.V1)
                {
                    UserStructV1 u = new UserStructV1();
                    u.wSize = (UInt16)System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserStructV1));
                    // The key is the UserId of the user from the previous read, so user must be
                    // non-null and come from an earlier Get, GetGE or GetNext.
                    u.bUserID = Encode.StringToMultiByte(user.UserId.PadRight(SIZEOF_USERID));
                    buff = StructToBytes(u);
                }
                else
                {
                    UserStructV2 u = new UserStructV2();
                    u.wSize = (UInt16)System.Runtime.InteropServices.Marshal.SizeOf(typeof(UserStructV2));
                    u.bUserID = Encode.StringToMultiByte(user.UserId.PadRight(SIZEOF_USERID));
                    buff = StructToBytes(u);
                }
                rc = usrGetNext(_handleUser, buff);
                // On success user is replaced by the next record; GetUsers keeps looping until
                // this returns a non-success code such as RetEOF.
                if (rc == (int)AccpacConstants.AccpacReturnCodes.RetSuccess)
                    rc = GetUserData(buff, ref user);
                return (rc);
            }
            catch (DllNotFoundException)
            {
                return -1;
            }
        }
    }
}
