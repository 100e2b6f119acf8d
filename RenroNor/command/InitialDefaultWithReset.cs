/*
 * Sends INITIAL_DEFAULT_WITH_RESET with a one-byte mode and reports whether the PLC accepted it.
 * Execute serializes Mode plus three reserved zero bytes into a four-byte body. It sends the body
 * either through the addressless base overload, which here gets an extra argument of 10, or
 * through the overload that targets PlcMacAddress, and then reads back one result byte. Any
 * nonzero result, failed exchange or exception returns false and sets CommandErrorCode.
 */
namespace RenroNor.command
{
	internal class InitialDefaultWithReset :Command
	{
		public override ushort VendorCommandID_Req  {get{return 0xb011;}} // 45073(0xB011)
		public override ushort VendorCommandID_Res {get{return 0xb012;}} // 45074(0xB012)

		public InitialDefaultWithReset.RESPONSE Response {get ; set; } 

		public InitialDefaultWithReset( string SendIp, int SendPort, int RecivePort ) :base( SendIp, SendPort, RecivePort ){
			this.Response = new InitialDefaultWithReset.RESPONSE();
		}
		public bool Execute( string PlcMacAddress, byte Mode )
		{
			InitialDefaultWithReset.RESPONSE response = new InitialDefaultWithReset.RESPONSE();

			LastCommand = "INITIAL_DEFAULT_WITH_RESET";
			bool ret = Execute( PlcMacAddress, Mode, out response );
			// Response is replaced on every call; after a failure it is a fresh default whose
			// Result is 1.
			this.Response = response;
			return ret;
		}
		private bool Execute( string PlcMacAddress, byte Mode, out InitialDefaultWithReset.RESPONSE Response )
		{
			bool ret = false;
			Response = new InitialDefaultWithReset.RESPONSE();

			try
			{
				InitialDefaultWithReset.REQUEST request = new InitialDefaultWithReset.REQUEST();
				request.Mode = Mode;

				byte[] sendCommand = RequestToBinary( request );
				byte[] reciveCommand;
				// Null and empty are treated alike. This is the only command in this group that
				// passes the extra 10 to the addressless overload.
				if( string.IsNullOrEmpty( PlcMacAddress ) ){
					ret = Execute( sendCommand, out reciveCommand, 10 );
				}else{
					ret = Execute( PlcMacAddress, sendCommand, out reciveCommand );
				}
				if( ret ){
					Response = BinaryToResponse( reciveCommand );
					if( Response.Result != 0 ){
						ret = false;
						this.CommandErrorCode = CommandError.ResponseError;
					}
				}
			}
			catch
			{
				// ret true means the exchange completed, so an exception at this point came from
				// parsing and counts as ResponseError.
				this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new InitialDefaultWithReset.RESPONSE();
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
		private InitialDefaultWithReset.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			InitialDefaultWithReset.RESPONSE response = new InitialDefaultWithReset.RESPONSE();

			using( System.IO.MemoryStream ms = new System.IO.MemoryStream() ){
				ms.Write( ReciveCommandBody, 0, ReciveCommandBody.Length );
				ms.Seek( 0, System.IO.SeekOrigin.Begin );
				response.Deserialize( ms );
			}

			return response;
		}

		#region  Request, Res
		private class REQUEST
		{
			public byte Mode { get; set; }					// INITIAL_DEFAULT_WITH_RESETの種類 (0x00 = All: 全て,0x04 = A-short: AVLN+Short 0x05 = B-short: BVLN+Shortの初期化)
			public byte[] Reserved { get; set; }			// 予約領域
			public REQUEST()
			{
				Mode = 0x00;
				Reserved =  new byte[]{
					0x00,0x00,0x00,
				};
			}
			#region " バイナリ変換 "
			public void Serialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter( ms );
				// The bytes go out as Mode and then the three reserved bytes, so mode 0x04 gives
				// 04 00 00 00.
				bw.Write( this.Mode );
				bw.Write( this.Reserved );
			}
			#endregion
		}
		// 応答
		public class RESPONSE
		{
			public byte Result { get; set; }						//成功失敗 (0 = Succeeded:成功,1 = Failed:内部エラー)
			public RESPONSE()
			{
				// The default result is 1, so a response left by a failure reads as failed. In the
				// other commands in this namespace the default is 0.
				Result = 0x01;
			}
			#region " バイナリ変換 "
			/// <summary>
			/// Only the first byte of the body is read, and any further bytes are ignored. An empty
			/// body makes ReadByte throw, which Execute catches.
			/// </summary>
			public void Deserialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.Result = br.ReadByte();
			}
			#endregion
		}
		#endregion
	}
}
