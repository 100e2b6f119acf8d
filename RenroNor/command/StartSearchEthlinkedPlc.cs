/*
 * Sends START_SEARCH_ETHLINKED_PLC under vendor command 0xB051 and checks the one-byte result of
 * the 0xB052 reply. The command takes no arguments, and its request is always four zero bytes sent
 * through the base overload without a PLC MAC. A nonzero result, a failed exchange or an exception
 * returns false and sets CommandErrorCode. Response is replaced on every call and gets a fresh
 * default on failure.
 */
using System;
using System.IO;

namespace RenroNor.command
{
	internal class StartSearchEthlinkedPlc :Command
	{
		public override ushort	VendorCommandID_Req	{get{return 0xB051;}} // 45137(0xB051)
		public override ushort	VendorCommandID_Res {get{return 0xB052;}} // 45138(0xB052)

		public StartSearchEthlinkedPlc.RESPONSE Response {get ; set; } 

		public StartSearchEthlinkedPlc( string SendIp, int SendPort, int RecivePort ) :base( SendIp, SendPort, RecivePort )
		{
			this.Response = new StartSearchEthlinkedPlc.RESPONSE();
		}

		public bool Execute()
		{
			StartSearchEthlinkedPlc.RESPONSE response = new StartSearchEthlinkedPlc.RESPONSE();

			LastCommand = "START_SEARCH_ETHLINKED_PLC";
			bool ret = Execute( out response );
			this.Response = response;
			return ret;
		}
		private bool Execute( out StartSearchEthlinkedPlc.RESPONSE Response )
		{
			bool ret = false;
			Response = new StartSearchEthlinkedPlc.RESPONSE();

			try
			{
				StartSearchEthlinkedPlc.REQUEST request = new StartSearchEthlinkedPlc.REQUEST();

				byte[] sendCommand = RequestToBinary( request );
				byte[] reciveCommand;
				// There is no PLC MAC to route by, so the addressless overload is always used.
				ret = Execute( sendCommand, out reciveCommand );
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
				// Whether the exchange succeeded decides the error kind: a throw after it is
				// ResponseError, and a throw before it is RequestError.
				this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new StartSearchEthlinkedPlc.RESPONSE();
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
		private StartSearchEthlinkedPlc.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			StartSearchEthlinkedPlc.RESPONSE response = new StartSearchEthlinkedPlc.RESPONSE();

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
				Reserved = 0;
			}

			public void Serialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter( ms );
				// These four zero bytes make up the entire request body.
				bw.Write( this.Reserved );
			}
		}
		public class RESPONSE
		{
			public byte		Result { get; set; }	// 処理成功=0, 失敗(実行中など)=1
			public Byte[]	Reserved { get; set; }	// 32bitアライン用
			public RESPONSE()
			{
				// The default Result of 0 reads as success, so a failed Execute shows only in its
				// return value, not in Response.
				Result = 0;
				Reserved = new Byte[3];
			}

			public void Deserialize( System.IO.MemoryStream ms )
			{
				// A body with no bytes makes ReadByte throw. A body shorter than four bytes leaves
				// Reserved with fewer than three entries.
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.Result		= br.ReadByte();				// 処理成功=0, 失敗(実行中など)=1
				this.Reserved	= br.ReadBytes( 3 );			// 32bitアライン用
			}
		}
		#endregion
	}
}
