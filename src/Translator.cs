using System.Text;

namespace Usb_Driver_Installer
{
    public static class Translator
    {
        /// <summary>
        /// The bytes as ASCII text, nulls included.
        /// </summary>
        public static string ByteArrayToAsciiString(byte[] bytes)
        {
            return Encoding.ASCII.GetString(bytes);
        }
    }
}
