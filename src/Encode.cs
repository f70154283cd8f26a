using System;
using System.Text;

namespace LansaTra.AccpacAPI
{
    /// <summary>
    /// Converts between strings and the multi-byte text of the native API, in the system's ANSI
    /// code page.
    /// </summary>
    public static class Encode
    {
        public static byte[] StringToMultiByte(String value)
        {
            return Encoding.Default.GetBytes(value);
        }

        public static String MultiByteToString(byte[] value)
        {
            return Encoding.Default.GetString(value);
        }
    }
}
