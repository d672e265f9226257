/*
 * Parses numbers the user types in, falling back to 0 on any bad input, and swaps the byte order
 * of 32-bit values.
 */
using System;

namespace BSL_Tools
{
    public class Utils
    {
        /// <summary>
        /// "0x1F" or "0X1F" is parsed as hex and gives 31; anything else is decimal, so "1F" fails
        /// and yields 0.
        /// </summary>
        public static uint ConvertHex(string s)
        {
            uint z = 0;

            try
            {
                if (s.StartsWith("0x") || s.StartsWith("0X"))
                {
                    z = Convert.ToUInt32(s.Substring(2), 16);
                }
                else
                {
                    z = uint.Parse(s);
                }
            }
            catch (Exception)
            {
                z = 0;
            }
            return z;
        }

        public static uint ConvertDec(string s)
        {
            uint z = 0;

            try
            {
                z = uint.Parse(s);
            }
            catch (Exception)
            {
                z = 0;
            }
            return z;
        }

        // reverses the order of bytes 
        public static uint Reverse(uint u)
        {
            // Example: 0x12345678 becomes 0x78563412.
            return ((u << 24) & 0xFF000000) | ((u << 8) & 0x00FF0000) | ((u >> 8) & 0x0000FF00) | ((u >> 24) & 0x000000FF);
        }


    }
}
