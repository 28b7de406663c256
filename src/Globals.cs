/*
 * Holds static state shared across the whole process: text and error fields, flags, a single
 * 260-byte buffer, and a hex-to-bytes helper for the password, dates, times and sums.
 */
namespace FelixCore
{
    public static class Globals
    {
        public static string TextBuf;
        public static string ErrorText;
        public static int ErrorCode;
        public static bool  Repeat_Command;
        public static int InOut;
        public static bool again = false;
        public static bool IsError = false;
        public static bool test = false;

        public static byte[] TempBuf = new byte[260];

        /// <summary>
        /// Reads the text as hex digits, two per byte, so "1234" gives {0x12, 0x34}; text that is
        /// not valid hex makes Parse throw.
        /// </summary>
        public static  byte[] StrToBCD(string text)
        {
            return  System.Runtime.Remoting.Metadata.W3cXsd2001.SoapHexBinary.Parse(text).Value;
        }
    }
}
