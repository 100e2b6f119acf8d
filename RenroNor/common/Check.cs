/*
 * Static checks for the settings the tool accepts: IP addresses, ports, MAC strings and bounded
 * integers. A helper also sorts a bare hex MAC into a generation number by range. Most checks
 * report bad input through their return value; Generation parses without a guard and throws on
 * non-hex text.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace RenroNor.common
{
    /// <summary>
    /// 整合性チェッククラス
    /// </summary>
    class Check
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Check()
        {
        }

        /// <summary>
        /// IPアドレスチェック
        /// </summary>
        /// <param name="Value">IPアドレス</param>
        /// <returns>整合しているか</returns>
        public static bool IpAddr(string Value)
        {
            bool ret = false;

            try
            {
                // Parse throws on text that is not an address, and the empty catch turns that into
                // false. It also accepts IPv6 text and short IPv4 forms such as "10.1", so true
                // does not guarantee a dotted four-part address.
                IPAddress.Parse(Value);
                ret = true;
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// ポート番号チェック
        /// </summary>
        /// <param name="Value">ポート番号</param>
        /// <returns>整合しているか</returns>
        public static bool Port(string Value)
        {
            bool ret = false;

            int Num = 0;
            if (int.TryParse(Value, out Num))
            {
                // Both bounds are exclusive, so accepted ports run from 1 to 65534; "0" and
                // "65535" both give false.
                if (0 < Num && Num < 65535)
                {
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// MACアドレスチェック
        /// ※未設定は可能とする。
        /// </summary>
        /// <param name="Value">MACアドレス</param>
        /// <returns>整合しているか</returns>
        public static bool MacAddr(string Value, bool IsEmpty)
        {
            bool ret = true;
            // IsEmpty decides whether an empty string passes. A non-empty value must convert
            // through Convert.MacAddrToBytes, in either colon-separated or bare 12-digit form.
            if (Value.Length == 0)
            {
                // 未設定の場合
                if (!IsEmpty)
                {
                    ret = false;
                }
            }
            else
            {
                byte[] Temp = Convert.MacAddrToBytes(Value);
                if (Temp == null)
                {
                    ret = false;
                }
                else
                {
                    foreach (byte b in Temp)
                    {
                        // 0～FFの範囲外か
                        if (b < 0 || 0xff < b)
                        {
                            ret = false;
                            break;
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// PLCのMACアドレスの整合性チェック
        /// </summary>
        /// <param name="Value1">MACアドレス1</param>
        /// <param name="Value2">MACアドレス2</param>
        /// <returns>PLCのMACアドレス</returns>
        public static string PlcMacAddress(string Value1, string Value2)
        {
            string ret = "";

            // Returns Value1 only when the two strings differ, ignoring case. For example,
            // "00C08F973450" and "00c08f973450" give "", while two different MACs give the first
            // one.
            if (!StringCompare(Value1, Value2))
            {
                ret = Value1;
            }

            return ret;
        }

        /// <summary>
        /// 文字列比較
        /// </summary>
        /// <param name="Value1">文字列1</param>
        /// <param name="Value2">文字列2</param>
        /// <returns>文字列同士が一致しているか</returns>
        public static bool StringCompare(string Value1, string Value2)
        {
            bool ret = false;

            // Case-insensitive comparison under the current culture; two nulls also compare equal.
            if (string.Compare(Value1, Value2, true) == 0)
            {
                ret = true;
            }

            return ret;
        }

        /// <summary>
        /// 数値範囲チェック
        /// </summary>
        /// <param name="Value">チェックする値</param>
        /// <param name="Defult">デフォルト</param>
        /// <param name="Min">最小</param>
        /// <param name="Max">最大</param>
        /// <returns>チェック結果</returns>
        public static int NumRange(string Value, int Defult, int Min, int Max)
        {
            int ret = Defult;

            int Num = 0;
            if (int.TryParse(Value, out Num))
            {
                // Both bounds are inclusive, and unparsable or out-of-range text yields Defult.
                // For example, ("15", 5, 1, 10) returns 5 and ("10", 5, 1, 10) returns 10.
                if (Min <= Num && Num <= Max)
                {
                    ret = Num;
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns 4 or 5 when the hex MAC falls inside one of the listed ranges, and 3 otherwise.
        /// For example, "00c08f973460" lies in the second 4 range and gives 4, and "02000001A050"
        /// gives 5.
        /// </summary>
        public static int Generation(string Value)
        {
            // HDPLCモジュールが対象外の場合、第N世代用MACアドレス範囲リストのチェック。
            int ret = 3;

            List<string[]> gen4Ranges = new List<string[]>();

            // 第4世代
            gen4Ranges.Add(new string[] { "02000000b000", "02000000c099" });
            gen4Ranges.Add(new string[] { "00c08f973450", "00c08f97f79f" });

            List<string[]> gen5Ranges = new List<string[]>();

            // 第5世代
            gen5Ranges.Add(new string[] { "02000001A000", "02000001A100" });


            // 第4世代用のチェック
            foreach (string[] s in gen4Ranges)
            {
                // System.Convert is written out because inside this namespace the bare name
                // Convert resolves to the local Convert class. Value must be bare hex digits: a
                // colon-separated MAC makes ToInt64 throw, and nothing here catches it.
                long rangeStart = System.Convert.ToInt64(s[0], 16);
                long rangeEnd = System.Convert.ToInt64(s[1], 16);
                long macValue = System.Convert.ToInt64(Value, 16);

                // Both range ends are inclusive.
                if (rangeStart <= macValue && rangeEnd >= macValue)
                {
                    ret = 4;
                    break;
                }
            }

            // 第4世代以外の場合、第5世代であるか確認する
            if (ret == 3)
            {
                // Only MACs not already matched as 4 are tested against the 5 ranges, so a 4 range
                // takes precedence wherever ranges overlap.
                foreach (string[] s in gen5Ranges)
                {
                    long rangeStart = System.Convert.ToInt64(s[0], 16);
                    long rangeEnd = System.Convert.ToInt64(s[1], 16);
                    long macValue = System.Convert.ToInt64(Value, 16);

                    if (rangeStart <= macValue && rangeEnd >= macValue)
                    {
                        ret = 5;
                        break;
                    }
                }
            }

            return ret;
        }
    }
}
