/*
 * Sends SET_CONAPP_PARAM, which switches a setting on or off and can also carry a peer MAC
 * address. The request is a four-byte header followed by parameter objects that Serialize writes
 * in list order. The header holds command type 0x11, parameter 0 and a ushort length. Without
 * MasterMacAddr, only an Enabled entry with two reserved bytes is sent and Length is 6. With
 * MasterMacAddr, the Enabled entry drops its reserved bytes, a MACAddress entry follows it, and
 * Length is 13. The four-byte reply's result byte decides success.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace RenroNor.command
{
	internal class SetConAppParam : Command
	{
		/// <summary>
		/// These are the same vendor command IDs that LockMhpConappCmd uses.
		/// </summary>
		public override ushort VendorCommandID_Req  {get{return 0xCF51;}} // 53073(0xCF51)
		public override ushort VendorCommandID_Res {get{return 0xCF52;}} // 53074(0xCF52)

		public SetConAppParam.RESPONSE Response {get ; set; } 

		public SetConAppParam( string SendIp, int SendPort, int RecivePort ) :base( SendIp, SendPort, RecivePort ){
			this.Response = new SetConAppParam.RESPONSE();
		}

		public bool Execute( string PlcMacAddress, bool Enabled, string MasterMacAddr )
		{
			SetConAppParam.RESPONSE response = new SetConAppParam.RESPONSE();

			LastCommand = "SET_CONAPP_PARAM";
			bool ret = Execute( PlcMacAddress, Enabled, MasterMacAddr, out response );
			this.Response = response;
			return ret;
		}
		private bool Execute( string PlcMacAddress, bool Enabled, string MasterMacAddr, out SetConAppParam.RESPONSE Response )
		{
			bool ret = false;
			Response = new SetConAppParam.RESPONSE();

			try
			{
				// リクエスト作成
				SetConAppParam.REQUEST request = new SetConAppParam.REQUEST();

				//１．有効／無効設定パラメータ作成
				SetConAppParam.REQUEST.Enabled para1 = new SetConAppParam.REQUEST.Enabled();
				// True maps to 0x02 and false to 0x01, so 0x00 is never sent.
				if (Enabled == true)
				{
					para1.Value = 0x02;
				}
				else
				{
					para1.Value = 0x01;
				}

				// ２．インターフェース省略時、接続相手MACアドレスパラメータ作成
				if (string.IsNullOrEmpty(MasterMacAddr))
				{
					// Length is a fixed value taken from MasterSize or TerminalSize rather than
					// counted from the bytes written. Changing either parameter layout therefore
					// means updating these constants as well.
					request.Length = (ushort)request.MasterSize; //Length=to be 6
					//マスタ機種用の予約領域追加
					para1.Reserved = new byte[2];
					// Reserved is set before the entry is added because Enabled.Serialize writes
					// it only when it is not null.
					request.Parameter.Add(para1);
				}
				else
				{
					request.Length = (ushort)request.TerminalSize; //Length=to be 13

					//ターミナル機種用の予約領域削除
					para1.Reserved = null;
					// Enabled is added before the MAC entry, and since Serialize follows list
					// order, this order is the wire order.
					request.Parameter.Add(para1);

					//MacAddress
					SetConAppParam.REQUEST.MACAddress para2 = new SetConAppParam.REQUEST.MACAddress();
					// The string is converted only when Serialize runs, inside the try block. Any
					// exception from that conversion is reported as RequestError.
					para2.Value = MasterMacAddr;
					request.Parameter.Add(para2);
				}
				byte[] sendCommand = RequestToBinary(request);
				byte[] reciveCommand;

				if (string.IsNullOrEmpty(PlcMacAddress))
				{
					ret = Execute(sendCommand, out reciveCommand);
				}
				else
				{
					ret = Execute(PlcMacAddress, sendCommand, out reciveCommand);
				}
				if ( ret )
				{
					// レスポンス作成
					Response = BinaryToResponse(reciveCommand);

					// Any nonzero result fails, unlike LockMhpConappCmd, which also accepts 1.
					if( Response.Result != 0 ){
						ret = false;
						this.CommandErrorCode = CommandError.ResponseError;
					}
				}
			}
			catch
			{
				this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new SetConAppParam.RESPONSE();
			}

			return ret;
		}
		private byte[] RequestToBinary( REQUEST Request )
		{
			byte[] sendCommand = null;
			using( System.IO.MemoryStream ms = new System.IO.MemoryStream() ){
				Request.Serialize( ms );
				sendCommand = ms.ToArray();
			}

			return sendCommand;
		}
		private SetConAppParam.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			SetConAppParam.RESPONSE response = new SetConAppParam.RESPONSE();

			using( System.IO.MemoryStream ms = new System.IO.MemoryStream() ){
				ms.Write( ReciveCommandBody, 0, ReciveCommandBody.Length );
				ms.Seek( 0, System.IO.SeekOrigin.Begin );
				response.Deserialize( ms );
			}

			return response;
		}

		#region " バイナリ変換用クラス"
		private class REQUEST
		{
			public REQUEST()
			{
				CommandType = 0x11;
				CommandParam = 0x00;
				Length = 0;
				Parameter = new List<object>();
			}

			public byte CommandType { get; set; }							// CommandType
			public byte CommandParam { get; set; }							// CommandParam
			public ushort Length { get; set; }								// パラメータ長
			public List<object> Parameter { get; set; }                     // パラメータ

			public int MasterSize { get { return 6; } }
			public int TerminalSize { get { return 13; } }

			// バイナリデータ作成
			public void Serialize(System.IO.MemoryStream ms)
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms);
				bw.Write(CommandType);
				bw.Write(CommandParam);
				// Enabling with no peer MAC writes 11 00 06 00 01 02 00 00: the header, then No 1,
				// Value 2 and two reserved zeros.
				bw.Write(Length);

				foreach (object item in Parameter)
				{
					// Dispatch uses the exact runtime type, so an object of any other type in
					// Parameter is skipped without writing anything.
					if (item.GetType().Equals(typeof(SetConAppParam.REQUEST.Enabled)))
					{
						((SetConAppParam.REQUEST.Enabled)item).Serialize(ms);
					}
					if (item.GetType().Equals(typeof(SetConAppParam.REQUEST.MACAddress)))
					{
						((SetConAppParam.REQUEST.MACAddress)item).Serialize(ms);
					}
				}
			}

			//１．有効／無効のパラメータ作成
			public class Enabled
			{
				public Enabled()
				{
					No = 1;
					Value = 0;
					Reserved = null;
				}

				public byte No { get; set; }
				public byte Value { get; set; }
				public byte[] Reserved { get; set; }

				// バイナリデータ作成
				public void Serialize(System.IO.MemoryStream ms)
				{
					System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms);
					bw.Write(No);
					bw.Write(Value);
					//マスタ機種のみ予約領域を送信する
					if (Reserved != null)
					{
						bw.Write(Reserved);
					}
				}
			}
			//２．インターフェース省略時、接続相手MACアドレスパラメータ作成
			public class MACAddress
			{
				public MACAddress()
				{
					No = 2;
					Value = "";
					// Three reserved zero bytes always follow the address bytes.
					Reserved = new byte[3];
				}

				public byte No { get; set; }
				public string Value { get; set; }
				public byte[] Reserved { get; set; }

				// バイナリデータ作成
				public void Serialize(System.IO.MemoryStream ms)
				{
					System.IO.BinaryWriter bw = new System.IO.BinaryWriter(ms);
					bw.Write(No);
					// Whatever byte array the converter returns is written raw, with no length
					// prefix.
					bw.Write(RenroNor.common.Convert.MacAddrToBytes(Value));
					bw.Write(Reserved);
				}
			}
		}
		// 応答
		public class RESPONSE
		{
			public RESPONSE()
			{
				this.CommandType = 0x00;
				this.CommandParam = 0x00;
				this.Result = 0x00;
				this.NodeType = 0x00;
			}
			public byte CommandType { get; set; }				// CommandType
			public byte CommandParam { get; set; }				// CommandParam
			public byte Result { get; set; }					// 応答結果 (0=Execute End : 正常終了,1=PLL Down : PLLダウン状態 MHP Down or Exit : MHPダウン or Exit状態)
			public byte NodeType { get; set; }                  // FW動作モード (0=MHP Operation : MHP動作中,1=BPL Operation : BPL動作中)

			// バイナリデータ解析
			public void Deserialize( System.IO.MemoryStream ms )
			{
				// The four bytes are read in order. A body shorter than four bytes makes ReadByte
				// throw, and Execute catches that.
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				CommandType		= br.ReadByte();
				CommandParam	= br.ReadByte();
				Result			= br.ReadByte();
				NodeType		= br.ReadByte();
			}
		}
		#endregion
	}
}
