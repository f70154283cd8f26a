using System;
using System.Runtime.InteropServices;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Wrapper over one native ISAM file handle, read by one key; the record found by the last
    /// Get is left in dataValue.
    /// </summary>
    public class AccpacISAM
    {
        public enum AccpacISamReturnCodes
        {
            SUCCESS = Ecodes.SUCCESS,

            ISAM_FILE_NOT_FOUND = Ecodes.OPEN,

            ISAM_NO_RECORD = Ecodes.NOT_FOUND
        }

        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int isamOpen(IntPtr fileName, Int32 flags, out IntPtr handle, out UInt16 recordLength);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int isamGet(IntPtr handle, Int32 keyNumber, Byte[] key, UInt16 keyLength, Byte[] record);
        [DllImport("a4wapi.dll", CharSet = CharSet.Ansi)]
        private static extern int isamClose(IntPtr handle);

        public byte[] dataValue;

        private int _keyNumber;
        private UInt16 _keyLength;
        private IntPtr _handle;

        // constructor
        public AccpacISAM(int keyNumber, UInt16 keyLength)
        {
            _keyNumber = keyNumber;
            _keyLength = keyLength;
            _handle = IntPtr.Zero;
        }

        // open the file; on success dataValue is sized to its records
        public int Open(string fileName, int flags)
        {
            byte[] baFileName = Encode.StringToMultiByte(fileName + (char)0);
            IntPtr ipFileName = Marshal.AllocHGlobal(baFileName.Length);
            try
            {
                Marshal.Copy(baFileName, 0, ipFileName, baFileName.Length);
                UInt16 recordLength;
                int rc = isamOpen(ipFileName, flags, out _handle, out recordLength);
                if (rc == (int)AccpacISamReturnCodes.SUCCESS)
                    dataValue = new byte[recordLength];
                else
                    _handle = IntPtr.Zero;
                return (rc);
            }
            finally
            {
                Marshal.FreeHGlobal(ipFileName);
            }
        }

        // get the record whose key equals the given one, padded to the key length
        public int Get(string key)
        {
            byte[] baKey = Encode.StringToMultiByte(key.PadRight(_keyLength));
            return (isamGet(_handle, _keyNumber, baKey, _keyLength, dataValue));
        }

        // close the file
        public void Close()
        {
            if (_handle != IntPtr.Zero)
            {
                isamClose(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }
}
