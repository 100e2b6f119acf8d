/*
 * Sends LOCK_MHP_CONAPP_CMD as a fixed four-byte control request and keeps the four-byte reply.
 * The reply echoes the command type and parameter and adds a result and a node type. An empty
 * PlcMacAddress sends through the addressless base overload, and any other value through the
 * addressed one. Result values 0 and 1 both count as success, so callers must read Response.Result
 * and Response.NodeType to tell those states apart. Response is read-only and backed by mResponse,
 * which each Execute call replaces.
 */
using System.Linq;

namespace RenroNor.command
{
    class LockMhpConappCmd : Command
    {
        public override ushort VendorCommandID_Req {  get { return 0xCF51;} } // 53073(0xCF51)
        public override ushort VendorCommandID_Res { get { return 0xCF52; } } // 53074(0xCF52)

		private RESPONSE mResponse = null;
        public RESPONSE Response { get { return mResponse; } }

		public LockMhpConappCmd( string SendIp, int SendPort, int RecivePort ) : base( SendIp, SendPort, RecivePort ) {
			mResponse = new RESPONSE();
		}

		public bool Execute( string PlcMacAddress )
		{
			// mResponse is cleared first so that Response never shows the previous call's reply
			// while this one runs. It is overwritten again once the private Execute returns.
			mResponse = new RESPONSE();

			LastCommand = "LOCK_MHP_CONAPP_CMD";
			RESPONSE resp = new RESPONSE();
			bool ret = Execute( PlcMacAddress, out resp );
			mResponse = resp;
			return ret;
		}


		private bool Execute( string PlcMacAddress, out RESPONSE Response )
		{
			bool ret = false;
			Response = new RESPONSE();

			REQUEST req = new REQUEST();
			try
			{
				byte[] sendCommand = RequestToBinary( req );
				byte[] reciveCommand;
				if( string.IsNullOrEmpty( PlcMacAddress ) ){
					ret = Execute( sendCommand, out reciveCommand );
				}else{
					ret = Execute( PlcMacAddress, sendCommand, out reciveCommand );
				}
				if( ret ){
					Response = BinaryToResponse( reciveCommand );
					// Only values other than 0 and 1 fail. For example, a Result of 1 leaves ret
					// true and CommandErrorCode untouched.
					if (Response.Result != 0 && 1 != Response.Result)
					{
						ret = false;
						CommandErrorCode = CommandError.ResponseError;
					}
				}
			}
			catch
			{
				// ret is still true only if the exchange succeeded, so an exception raised while
				// parsing is reported as ResponseError.
				CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new RESPONSE();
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
		private RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			RESPONSE response = new RESPONSE();

			using( System.IO.MemoryStream ms = new System.IO.MemoryStream() ){
				ms.Write( ReciveCommandBody, 0, ReciveCommandBody.Length );
				ms.Seek( 0, System.IO.SeekOrigin.Begin );
				response.Deserialize( ms );
			}

			return response;
		}

		#region 内部クラス

		#region  Request, Res
		private class REQUEST
		{
			public byte	   CommandType { get; set; }	// 制御方法
			public byte     CommandParam { get; set; }	// 制御方法パラメータ
			public ushort   Reserved { get; set; }	// 予約領域
			public REQUEST()
			{
				// These defaults are never changed by Execute, so every request serializes
				// little-endian as FF 01 00 00.
				CommandType = 0xff;
				CommandParam = 0x01;
				Reserved = 0x0000;
			}
			#region " バイナリ変換 "
			public void Serialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter( ms );
				bw.Write( this.CommandType );
				bw.Write( this.CommandParam );
				bw.Write( this.Reserved );
			}
			#endregion
		}

		// 応答
		public class RESPONSE
		{
			public byte CommandType { get; set; }   // 制御方法
			public byte CommandParam { get; set; }  // 制御方法パラメータ
			public byte Result { get; set; }  //応答結果 (0=Execute End : 正常終了,1=MHP Down or Exit : MHPダウン or Exit状態)

			public byte NodeType { get; set; } //FW動作モード (0=MHP Operation : MHP動作中,1=BPL Operation : BPL動作中)

			public RESPONSE()
			{
				CommandType = 0x00;
				CommandParam = 0x00;
				Result = 0x00;
				NodeType = 0x00;
			}
			#region " バイナリ変換 "
			/// <summary>
			/// Exactly four bytes are read in wire order. A body shorter than four bytes makes
			/// ReadByte throw, and Execute catches that.
			/// </summary>
			public void Deserialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.CommandType = br.ReadByte();
				this.CommandParam = br.ReadByte();
				this.Result = br.ReadByte();
				this.NodeType = br.ReadByte();
			}
			#endregion
		}
		#endregion

		#endregion
	}
}
