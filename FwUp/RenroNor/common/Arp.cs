/*
 * Manages the Windows IPv4 ARP cache through iphlpapi calls: it resolves an address to a MAC
 * string, removes an address's entry, and adds an entry for a given MAC and interface index.
 * Addresses go to the native calls as the raw four address bytes read into an int. Table rows are
 * read and written as 24-byte MIB_IPNETROW blocks in unmanaged memory, which each method frees
 * itself. PlcArpSetting chains the delete and add steps for the address and interface index held
 * by Data.GetInstance, so any existing entry is removed before the new one is created.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace RenroNor.common
{
    class Arp
    {
        /// <summary>
        /// Returns the SendARP result code, 0 on success, and fills MacAddr with colon-separated
        /// lowercase hex such as 00:1a:2b:3c:4d:5e. On any other code MacAddr stays empty. Parse
        /// errors from IpAddr are not caught here.
        /// </summary>
        public static int GetMacAddr(string IpAddr, out string MacAddr)
        {
            int rc = -1;
            MacAddr = "";

            IPAddress ip = IPAddress.Parse(IpAddr);
            uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
            byte[] pMacAddr = new byte[6];
            int len = pMacAddr.Length;

            // len carries the buffer size in and the written address length out.
            rc = NativeMethods.SendARP((int)dest, 0, pMacAddr, ref len);
            if (rc == 0)
            {
                MacAddr = string.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}",
                                        pMacAddr[0],
                                        pMacAddr[1],
                                        pMacAddr[2],
                                        pMacAddr[3],
                                        pMacAddr[4],
                                        pMacAddr[5]);
            }
            return rc;
        }

        /// <summary>
        /// Removes the ARP entry for IpAddr if one exists. Returns 0 when the table was read and
        /// either no row matched or the delete succeeded. Otherwise it returns the native error
        /// code from the table query or the delete, or -1 if anything throws.
        /// </summary>
        public static int DeleteArpTable(string IpAddr)
        {
            int result = 0;
            IntPtr pTable = IntPtr.Zero;
            try
            {
                IPAddress ip = IPAddress.Parse(IpAddr);
                uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);

                int size = 0;
                // This first call passes no buffer only to learn the required size in bytes; its
                // return code is ignored.
                NativeMethods.GetIpNetTable(IntPtr.Zero, ref size, true);

                pTable = Marshal.AllocHGlobal(size);
                // A failed table query is returned as the error.
                result = NativeMethods.GetIpNetTable(pTable, ref size, true);
                if (result == 0)
                {
                    // The table starts with a 4-byte row count followed by the rows, so the first
                    // row sits at offset 4 and each later row is one struct size (24 bytes)
                    // further on.
                    int nRows = Marshal.ReadInt32(pTable);
                    IntPtr pRow = IntPtr.Add(pTable, 4);
                    for (int i = 0; i < nRows; i++)
                    {
                        MIB_IPNETROW MibRow = (MIB_IPNETROW)Marshal.PtrToStructure(pRow, typeof(MIB_IPNETROW));
                        // Only the first matching row is deleted. A pointer into the table buffer
                        // is passed directly, so the buffer must stay allocated until the call
                        // returns, which the finally block ensures.
                        if ((int)dest == MibRow.Addr)
                        {
                            Console.WriteLine(string.Format("ARPテーブル削除({0})", IpAddr));
                            result = NativeMethods.DeleteIpNetEntry(pRow);
                            break;
                        }
                        pRow = IntPtr.Add(pRow, Marshal.SizeOf(typeof(MIB_IPNETROW)));
                    }
                }
            }
            catch { result = -1; }
            finally { Marshal.FreeHGlobal(pTable); }
            return result;
        }

        /// <summary>
        /// Mirrors the native row: index, address length, an 8-byte physical address field, address
        /// and type, 24 bytes in total. SetArpTable writes the same layout by hand at offsets 0, 4,
        /// 8, 16 and 20.
        /// </summary>
        private struct MIB_IPNETROW
        {
            public Int32 Index;
            public Int32 PhysAddrLen;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public byte[] PhysAddr;
            public Int32 Addr;
            public Int32 Type;
        }

        /// <summary>
        /// Adds a row for IpAddr with MacAddr on the interface with the given Index and returns the
        /// native result, with 5010 also reported as 0. Returns -1 if anything throws, for example
        /// when MacAddrToBytes returns null and the copy fails.
        /// </summary>
        public static int SetArpTable(String IpAddr, String MacAddr, Int32 Index)
        {
            int result = -1;
            IntPtr pRow = IntPtr.Zero;

            try
            {
                /// ARP情報を設定する
                pRow = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIB_IPNETROW)));
                IntPtr pTmp = pRow;
                /// Index の設定
                Marshal.WriteInt32(pTmp, Index);
                pTmp = IntPtr.Add(pTmp, 4);
                /// 物理アドレスの長さ設定
                Marshal.WriteInt32(pTmp, 6);
                pTmp = IntPtr.Add(pTmp, 4);
                /// 物理アドレスの設定
                byte[] buf = Convert.MacAddrToBytes(MacAddr);
                Marshal.Copy(buf, 0, pTmp, 6);
                // The pointer advances 8 bytes although only 6 were written, because the physical
                // address field is 8 bytes wide.
                pTmp = IntPtr.Add(pTmp, 8);
                /// IPv4アドレスの設定
                IPAddress ip = IPAddress.Parse(IpAddr);
                uint dest = BitConverter.ToUInt32(ip.GetAddressBytes(), 0);
                Marshal.WriteInt32(pTmp, (int)dest);
                pTmp = IntPtr.Add(pTmp, 4);
                /// タイプ設定
                Marshal.WriteInt32(pTmp, 4);
                pTmp = IntPtr.Add(pTmp, 4);

                /// ARPテーブルに登録
                result = NativeMethods.CreateIpNetEntry(pRow);
                if (result == 5010)
                {
                    result = 0;
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(pRow); }
            return result;
        }

        /// <summary>
        /// Returns true only when both the delete and the add return 0. If the delete fails, no add
        /// is attempted.
        /// </summary>
        public static bool PlcArpSetting(string PlcMacAddr)
        {
            bool result = false;
            Data cData = Data.GetInstance;

            int rc = DeleteArpTable(cData.ArpIP);
            if (0 == rc)
            {
                rc = SetArpTable(cData.ArpIP, PlcMacAddr, cData.ArpNicIndex);
                if (0 == rc) { result = true; }
            }
            return result;
        }

        /// <summary>
        /// P/Invoke declarations for iphlpapi; each returns a Win32 status code where 0 means
        /// success.
        /// </summary>
        internal static class NativeMethods
        {
            /// <summary>
            /// ARPメッセージ送信
            /// </summary>
            /// <param name="DestIP">IPv4アドレス</param>
            /// <param name="SrcIp">送信元IPv4アドレス</param>
            /// <param name="pMacAddr">アドレス解決された物理アドレス</param>
            /// <param name="PhyAddrLen">物理アドレスの長さ</param>
            /// https://docs.microsoft.com/ja-jp/windows/win32/api/iphlpapi/nf-iphlpapi-sendarp?redirectedfrom=MSDN
            [DllImport("iphlpapi.dll", EntryPoint = "SendARP", ExactSpelling = true)]
            public static extern int SendARP(int DestIP, int SrcIp, byte[] pMacAddr, ref int PhyAddrLen);

            // https://docs.microsoft.com/en-us/windows/win32/api/iphlpapi/nf-iphlpapi-getipnettable?redirectedfrom=MSDN
            [DllImport("iphlpapi.dll", EntryPoint = "GetIpNetTable")]
            public static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);

            // https://docs.microsoft.com/ja-jp/windows/win32/api/iphlpapi/nf-iphlpapi-createipnetentry
            [DllImport("Iphlpapi.dll", EntryPoint = "CreateIpNetEntry")]
            public static extern int CreateIpNetEntry(IntPtr pArpEntry);

            /// <summary>
            /// Takes a pointer to a row already in MIB_IPNETROW layout, here one inside the
            /// GetIpNetTable buffer.
            /// </summary>
            [DllImport("iphlpapi.dll", EntryPoint = "DeleteIpNetEntry")]
            public static extern int DeleteIpNetEntry(IntPtr pArpEntry);
        }
    }
}
