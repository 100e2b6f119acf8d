/*
 * Converts MAC addresses between byte arrays and strings, and maps a node-type byte to
 * RouteInfo.NodeType. Both MAC conversions swallow errors: MacAddrToString returns an empty string
 * and MacAddrToBytes returns null. Check.MacAddr tests for that null, while Arp.SetArpTable fails
 * when it reaches the copy.
 */
using System;
using System.Globalization;

namespace RenroNor.common
{
    /// <summary>
    /// 値変換クラス
    /// </summary>
    class Convert
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Convert()
        {
        }

        /// <summary>
        /// MACアドレスByte配列→String
        /// </summary>
        /// <param name="Value">MACアドレスbyte配列</param>
        /// <returns>MACアドレス文字列</returns>
        public static string MacAddrToString(byte[] Value)
        {
            string Temp = "";

            try
            {
                // Produces twelve lower-case hex digits with no separator; for example,
                // {0x00,0xC0,0x8F,0x97,0x34,0x50} gives "00c08f973450". A null or short array
                // throws here and leaves the empty string; bytes past the sixth are ignored.
                Temp = string.Format("{0:x2}{1:x2}{2:x2}{3:x2}{4:x2}{5:x2}",
                    Value[0], Value[1], Value[2], Value[3], Value[4], Value[5]);
            }
            catch
            {
            }

            return Temp;
        }

        /// <summary>
        /// MACアドレスString→Byte配列
        /// </summary>
        /// <param name="Value">MACアドレス文字列</param>
        /// <returns>MACアドレスbyte配列</returns>
        public static byte[] MacAddrToBytes(string Value)
        {
            byte[] Temp = new byte[6];
            try
            {
                string[] SrcTemp;
                // Any colon switches to split mode; otherwise the string is cut into fixed
                // two-character slices.
                if (Value.Contains(":"))
                {
                    // Only the first six parts are used, so "1:2:3:4:5:6:7" still converts. Fewer
                    // than six parts throw and yield null.
                    SrcTemp = Value.Split(':');
                }
                else
                {
                    // 区切り文字が存在しない場合
                    SrcTemp = new string[6];
                    // Needs at least 12 characters, or Substring throws; characters past the
                    // twelfth are ignored.
                    SrcTemp[0] = Value.Substring(0, 2);
                    SrcTemp[1] = Value.Substring(2, 2);
                    SrcTemp[2] = Value.Substring(4, 2);
                    SrcTemp[3] = Value.Substring(6, 2);
                    SrcTemp[4] = Value.Substring(8, 2);
                    SrcTemp[5] = Value.Substring(10, 2);
                }

                for (int i = 0; i < Temp.Length; i++)
                {
                    // Each part is read as hex, so a part above FF or containing non-hex text
                    // throws and the whole result becomes null.
                    Temp[i] = byte.Parse(SrcTemp[i], NumberStyles.HexNumber);
                }
            }
            catch
            {
                Temp = null;
            }

            return Temp;
        }

        /// <summary>
        /// 型変換(Byte→NodeType)
        /// </summary>
        /// <param name="Value">ノード種別Byte値</param>
        /// <returns>ノード種別</returns>
        public static RouteInfo.NodeType NodeType(byte Value)
        {
            RouteInfo.NodeType ret;
            // 1 maps to Master and 2 to Terminal; every other value, including 0 and 3, maps to
            // Other.
            switch (Value)
            {
                case 1:
                    ret = RouteInfo.NodeType.Master;
                    break;
                case 2:
                    ret = RouteInfo.NodeType.Terminal;
                    break;
                default:
                    ret = RouteInfo.NodeType.Other;
                    break;
            }

            return ret;
        }
    }
}
