/*
 * Converts MAC addresses between six-byte arrays and hex strings, and maps a raw byte to a
 * RouteInfo.NodeType. The string conversions swallow errors and signal them through their return
 * values instead, as an empty string or a null array. MacAddrToString output, twelve hex digits
 * without separators, is one of the two forms MacAddrToBytes accepts, so values round-trip.
 */
namespace RenroNor.common
{
    class Convert
    {
        /// <summary>
        /// MACアドレスを文字列に変換
        /// </summary>
        /// <param name="Value">変換する値</param>
        /// <returns>変換結果</returns>
        public static string MacAddrToString(byte[] Value)
        {
            // If Value is null or shorter than six bytes, the indexing throws and the empty string
            // is returned; bytes beyond the sixth are ignored. Example:
            // {0x00,0x1A,0x2B,0x3C,0x4D,0x5E} gives 001a2b3c4d5e.
            string result = "";
            try
            {
                result = string.Format("{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}"
                                        , Value[0]
                                        , Value[1]
                                        , Value[2]
                                        , Value[3]
                                        , Value[4]
                                        , Value[5]);
            }
            catch { }
            return result;
        }

        /// <summary>
        /// MACアドレスを数値配列に変換
        /// </summary>
        /// <param name="Value">変換する値</param>
        /// <returns>変換結果</returns>
        public static byte[] MacAddrToBytes(string Value)
        {
            byte[] result = new byte[6];
            try
            {
                string[] strArray;
                // Any colon selects the split form, e.g. 00:1A:2B:3C:4D:5E. Otherwise the first
                // twelve characters are taken as six two-digit pairs, so 001A2B3C4D5E gives the
                // same bytes.
                if (Value.Contains(":"))
                {
                    strArray = Value.Split(':');
                }
                else
                {
                    strArray = new string[6];
                    strArray[0] = Value.Substring(0, 2);
                    strArray[1] = Value.Substring(2, 2);
                    strArray[2] = Value.Substring(4, 2);
                    strArray[3] = Value.Substring(6, 2);
                    strArray[4] = Value.Substring(8, 2);
                    strArray[5] = Value.Substring(10, 2);
                }

                // Fewer than six parts, a string too short for the pair form, a null Value or a
                // non-hex part throws and yields null; parts beyond the sixth are not read. Each
                // part is parsed as hex on its own, so single-digit parts in the colon form are
                // accepted too.
                for (int i = 0; i < result.Length; i++)
                {
                    result[i] = byte.Parse(strArray[i], System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch
            {
                // Callers must check for null; SetArpTable relies on the resulting exception being
                // caught.
                result = null;
            }

            return result;
        }

        /// <summary>
        /// 0x01 maps to Master and 0x02 to Terminal. Every other value, including 0, falls back to
        /// Other.
        /// </summary>
        public static RouteInfo.NodeType NodeType(byte Value)
        {
            RouteInfo.NodeType nodetype;
            switch (Value)
            {
                case 0x01:
                    nodetype = RouteInfo.NodeType.Master;
                    break;
                case 0x02:
                    nodetype = RouteInfo.NodeType.Terminal;
                    break;
                default:
                    nodetype = RouteInfo.NodeType.Other;
                    break;
            }
            return nodetype;
        }
    }
}
