using System;

namespace DT_3383New
{
    public static class Common
    {
        /// <summary>
        /// The character with the given code, as text; 0x41 gives "A".
        /// </summary>
        public static string Chr(int code)
        {
            return Convert.ToChar(code).ToString();
        }
    }
}
