/*
 * Sends RESET_SYS to a PLC and checks its one-byte result. Execute serializes a request of four
 * zero bytes and sends it to PlcMacAddress or, when that is empty, through the addressless base
 * overload. It then parses a result byte and three reserved bytes. A nonzero result, a failed
 * exchange or an exception returns false and sets CommandErrorCode, and Response is replaced on
 * every call.
 */
using System;
using System.IO;

namespace RenroNor.command
{
	internal class ResetSys :Command
	{
		public override ushort	VendorCommandID_Req	{get{return 0x4001;} } // 16385(0x4001)
		public override ushort	VendorCommandID_Res {get{return 0x4002;} } // 16386(0x4002)

		public ResetSys.RESPONSE Response {get ; set; } 

		public ResetSys( string SendIp, int SendPort, int RecivePort ) :base( SendIp, SendPort, RecivePort )
		{
			this.Response = new ResetSys.RESPONSE();
		}

		public bool Execute( string PlcMacAddress )
		{
			ResetSys.RESPONSE response = new ResetSys.RESPONSE();

			LastCommand = "RESET_SYS";
			bool ret = Execute( PlcMacAddress, out response );
			this.Response = response;
			return ret;
		}
		private bool Execute( string PlcMacAddress, out ResetSys.RESPONSE Response )
		{
			bool ret = false;
			Response = new ResetSys.RESPONSE();

			try
			{
				ResetSys.REQUEST request = new ResetSys.REQUEST();

				byte[] sendCommand = RequestToBinary( request );
				byte[] reciveCommand;
				// Null and empty are both treated as having no target PLC.
				if( string.IsNullOrEmpty( PlcMacAddress ) ){
					ret = Execute( sendCommand, out reciveCommand );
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
				// ret is true only when the exchange succeeded, so exceptions after that point
				// count as ResponseError and earlier ones as RequestError.
				this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new ResetSys.RESPONSE();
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
		private ResetSys.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			ResetSys.RESPONSE response = new ResetSys.RESPONSE();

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
			public UInt32 Reserved { get; set; }	// 32bitアライン用

			public REQUEST()
			{
				Reserved = 0x00000000;
			}

			public void Serialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter( ms );
				// The whole request body is four little-endian zero bytes.
				bw.Write( this.Reserved );
			}
		}
		public class RESPONSE
		{
			public byte		Result { get; set; }	// 処理成功=0, 失敗(実行中など)=1
			public Byte[]	Reserved { get; set; }	// 32bitアライン用
			public RESPONSE()
			{
				// A default Result of 0 means a response created after a failure still reads as
				// success. Callers must therefore rely on Execute's return value rather than on
				// Response.Result alone.
				Result = 0;
				Reserved = new Byte[3];
			}

			public void Deserialize( System.IO.MemoryStream ms )
			{
				// A body with no bytes makes ReadByte throw. A body that ends early leaves
				// Reserved shorter than three bytes, without throwing.
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.Result		= br.ReadByte();				// 処理成功=0, 失敗(実行中など)=1
				this.Reserved	= br.ReadBytes( 3 );			// 32bitアライン用
			}
		}
		#endregion
	}
}
