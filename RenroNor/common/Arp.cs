/*
 * Reads and edits the Windows IPv4 ARP table through iphlpapi. GetMacAddr resolves one address
 * with SendARP. DeleteArpTable reads the whole table and deletes the row whose address matches.
 * SetArpTable builds a row by hand and creates it as a new entry. PlcArpSetting runs the delete
 * and then the create, using the ARP IP and NIC index held in the Data singleton, so that IP ends
 * up mapped to the given MAC. The int-returning routines use 0 for success.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace RenroNor.common
{
    /// <summary>
    /// Arp
    /// </summary>
    class Arp
    {
        /// <summary>
        /// P/Invoke entry points into iphlpapi; each returns a Win32 status code where 0 means
        /// success.
        /// </summary>
        internal static class NativeMethods
        {
            [DllImport("iphlpapi.dll", ExactSpelling = true)]
            public static extern int SendARP(int DestIP, int SrcIp, [Out] byte[] pMacAddr, ref int PhyAddrLen);
            [DllImport("iphlpapi.dll")]
            public static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);
            [DllImport("Iphlpapi.dll")]
            public static extern int CreateIpNetEntry(IntPtr pArpEntry);
            [DllImport("iphlpapi.dll")]
            public static extern int DeleteIpNetEntry(IntPtr pArpEntry);
        }

        /// <summary>
        /// Managed mirror of the native ARP row: a 4-byte index, a 4-byte address length, an 8-byte
        /// physical address, a 4-byte IPv4 address and a 4-byte type. That is 24 bytes in all, the
        /// stride DeleteArpTable walks and the layout SetArpTable writes by hand.
        /// </summary>
        private struct MIB_IPNETROW
        {
            public int Index;
            public int PhysAddrLen;
            /// <summary>
            /// The fixed 8-byte array keeps the row size at 24; only the first PhysAddrLen bytes
            /// hold the MAC.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
            public Byte[] PhysAddr;
            public int Addr;
            public int Type;
        }
        /// <summary>
        /// ARPテーブルよりMACアドレス取得
        /// </summary>
        /// <param name="IpAddr">IPアドレス</param>
        /// <param name="MacAddr">MACアドレス</param>
        /// </returns>
        /// 0: 正常、0以外: エラー
        /// </returns>
        public static int GetMacAddr(string IpAddr, out string MacAddr)
        {
            int Ret = -1;
            MacAddr = "";

            //---その他用
            IPAddress IP = IPAddress.Parse(IpAddr);
            uint DestIP = BitConverter.ToUInt32(IP.GetAddressBytes(), 0);
            // MAC 6バイト用
            Byte[] pMacAddr = new Byte[6];
            // Len goes in as the buffer size (6), and SendARP may rewrite it with the length it
            // filled.
            int Len = pMacAddr.Length;
            // MACアドレス取得
            Ret = NativeMethods.SendARP((int)DestIP, 0, pMacAddr, ref Len);
            // On failure MacAddr stays the empty string and the native code is returned. On
            // success it becomes lower-case colon-separated hex such as 00:c0:8f:97:34:50.
            if (Ret == 0)
            {
                // MACアドレスをStringで取得
                MacAddr = string.Format("{0:x2}:{1:x2}:{2:x2}:{3:x2}:{4:x2}:{5:x2}", pMacAddr[0], pMacAddr[1], pMacAddr[2], pMacAddr[3], pMacAddr[4], pMacAddr[5]);
            }

            return Ret;
        }


        /// <summary>
        /// ARPテーブル削除
        /// </summary>
        /// <param name="IpAddr">IPアドレス</param>
        /// </returns>
        /// 0: 正常、0以外: エラー
        /// </returns>
        public static int DeleteArpTable(string IpAddr)
        {
            // Ret starts at 0, so a table with no row for IpAddr still reports success, which lets
            // PlcArpSetting go on to SetArpTable when no old entry exists.
            int Ret = 0;
            // Stays zero until the buffer is allocated, so the finally block has nothing to free
            // if parsing fails first.
            IntPtr bytes = IntPtr.Zero;
            try
            {
                IPAddress IP = IPAddress.Parse(IpAddr);
                uint DestIP = BitConverter.ToUInt32(IP.GetAddressBytes(), 0);

                // The first call, made with no buffer, only fills iSize with the size the table
                // needs; its status is not kept.
                int iSize = 0;
                // ARPテーブルのサイズを取得期
                NativeMethods.GetIpNetTable(IntPtr.Zero, ref iSize, true);
                // ARPテーブルの内容を取得するためにバッファをアロケート
                bytes = Marshal.AllocHGlobal(iSize);

                // A failed table query is returned as the error.
                Ret = NativeMethods.GetIpNetTable(bytes, ref iSize, true);
                if (Ret == 0)
                {
                    MIB_IPNETROW Row = new MIB_IPNETROW();
                    // The buffer starts with a 4-byte row count, followed by the rows packed back
                    // to back.
                    int iCount = Marshal.ReadInt32(bytes, 0);
                    IntPtr Offset = IntPtr.Add(bytes, 4);
                    for (int i = 0; i < iCount; i++)
                    {
                        Row = (MIB_IPNETROW)Marshal.PtrToStructure(Offset, typeof(MIB_IPNETROW));
                        // Both sides are built from the address bytes in the same way, so equal
                        // addresses give equal ints.
                        if ((int)DestIP == Row.Addr)
                        {
                            Console.WriteLine(string.Format("ARPテーブル削除({0})", IpAddr));
                            // Offset points at the matching row inside the table buffer, so that
                            // row itself is handed to the delete call. Only the first match is
                            // deleted.
                            Ret = NativeMethods.DeleteIpNetEntry(Offset);
                            break;
                        }

                        // The stride is the 24-byte row size; for example, the third row starts at
                        // 4 + 2 * 24 = 52.
                        Offset = IntPtr.Add(Offset, Marshal.SizeOf(typeof(MIB_IPNETROW)));
                    }
                }
            }
            catch { Ret = -1; }
            finally { Marshal.FreeHGlobal(bytes); }

            // -1 means an exception, such as an unparsable IpAddr; other non-zero values come from
            // the native calls.
            return Ret;
        }

        /// <summary>
        /// ARPテーブル新規登録
        /// </summary>
        /// <param name="IpAddr">IPアドレス</param>
        /// <param name="MacAddr">MACアドレス</param>
        /// <param name="Index">インデックス</param>
        /// </returns>
        /// 0: 正常、0以外: エラー
        /// </returns>
        public static int SetArpTable(string IpAddr, string MacAddr, int Index)
        {
            // Stays -1 if anything throws, because the catch block leaves it unchanged.
            int Ret = -1;
            IntPtr bytes = IntPtr.Zero;
            try
            {
                // One 24-byte row is filled field by field at fixed offsets: 0 index, 4 length, 8
                // MAC, 16 address, 20 type.
                bytes = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIB_IPNETROW)));

                IntPtr TmpBytes = bytes;
                Marshal.WriteInt32(TmpBytes, Index);
                TmpBytes = IntPtr.Add(TmpBytes, 4);

                Marshal.WriteInt32(TmpBytes, 6);
                TmpBytes = IntPtr.Add(TmpBytes, 4);

                // If the MAC string is invalid, MacAddrToBytes returns null, Copy throws, and the
                // method frees the row and returns -1.
                Marshal.Copy(Convert.MacAddrToBytes(MacAddr), 0, TmpBytes, 6);
                // Moves past the whole 8-byte PhysAddr field, not just the 6 bytes copied in.
                TmpBytes = IntPtr.Add(TmpBytes, 8);

                IPAddress IP = IPAddress.Parse(IpAddr);
                uint DestIP = BitConverter.ToUInt32(IP.GetAddressBytes(), 0);
                Marshal.WriteInt32(TmpBytes, (int)DestIP);
                TmpBytes = IntPtr.Add(TmpBytes, 4);

                Marshal.WriteInt32(TmpBytes, 0x4);
                TmpBytes = IntPtr.Add(TmpBytes, 4);

                Ret = NativeMethods.CreateIpNetEntry(bytes);
                // A status of 5010 from the create call is reported to callers as 0, the same as
                // plain success.
                if (Ret == 5010)
                {
                    Ret = 0;
                }
            }
            catch { }
            finally { Marshal.FreeHGlobal(bytes); }

            return Ret;
        }

        /// <summary>
        /// PLC用ARPテーブル設定
        /// </summary>
        public static bool PlcArpSetting(string PlcMacAddr)
        {
            bool ret = false;

            // ArpIP and ArpNicIndex come from the shared Data singleton, so the IP and interface
            // configured there are the ones rewritten.
            Data mData = Data.GetInstance;

            // ARPテーブル削除
            int Rtn = DeleteArpTable(mData.ArpIP);
            // The old entry is removed before the new one is created. If the delete fails, nothing
            // is created and false is returned.
            if (Rtn == 0)
            {
                // ARPテーブル登録
                Rtn = SetArpTable(mData.ArpIP, PlcMacAddr, mData.ArpNicIndex);
                if (Rtn == 0) 
                {
                    ret = true;
                }
            }

            // True only when both the delete and the create returned 0.
            return ret;
        }
    }
}
