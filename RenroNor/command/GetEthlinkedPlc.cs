/*
 * Sends the GET_ETHLINKED_PLC request and returns the list of MAC addresses of PLCs connected over
 * Ethernet through Response. Execute builds a request of four zero bytes and sends it through the
 * base overload that takes no PLC MAC. It then parses the reply into a RESPONSE whose MacAddr list
 * holds each reported address in upper case. A nonzero result byte, a failed exchange or an
 * exception makes Execute return false and set CommandErrorCode.
 */
using System;
using System.Collections.Generic;

namespace RenroNor.command
{
	internal class GetEthlinkedPlc :Command
	{
		public override ushort	VendorCommandID_Req	{get{return 0xB061;}} // 45153(0xB061)
		public override ushort	VendorCommandID_Res {get{return 0xB062;}} // 45154(0xB062)

		public GetEthlinkedPlc.RESPONSE Response {get ; set; } 

		public GetEthlinkedPlc( string SendIp, int SendPort, int RecivePort ) :base( SendIp, SendPort, RecivePort ){
			this.Response = new GetEthlinkedPlc.RESPONSE();
		}
		public bool Execute()
		{
			GetEthlinkedPlc.RESPONSE response = new GetEthlinkedPlc.RESPONSE();

			LastCommand = "GET_ETHLINKED_PLC";
			// Response is replaced on every call, so after a failure it holds a fresh default
			// object, not the previous list.
			bool ret = Execute(  out response );
			this.Response = response;
			return ret;
		}
		private bool Execute( out GetEthlinkedPlc.RESPONSE Response )
		{
			bool ret = false;
			Response = new GetEthlinkedPlc.RESPONSE();

			try
			{
				GetEthlinkedPlc.REQUEST request = new GetEthlinkedPlc.REQUEST();

				byte[] sendCommand = RequestToBinary( request );
				byte[] reciveCommand;
				// This command takes no PLC MAC, so only the addressless base overload is used.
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
				// ret is true here only if the exchange finished, so an exception while parsing
				// the reply counts as ResponseError and one while building or sending counts as
				// RequestError.
				this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new GetEthlinkedPlc.RESPONSE();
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
		private GetEthlinkedPlc.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			GetEthlinkedPlc.RESPONSE response = new GetEthlinkedPlc.RESPONSE();

			using( System.IO.MemoryStream ms = new System.IO.MemoryStream() ){
				ms.Write( ReciveCommandBody, 0, ReciveCommandBody.Length );
				// The stream is rewound after the copy so that Deserialize starts reading at
				// offset zero.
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
				bw.Write( this.Reserved );
			}
		}
		public class RESPONSE
		{
			public byte			Result { get; set; }		// 処理成功=0, 失敗(実行中など)=1
			public Byte[]		Reserved { get; set; }		// 32bitアライン用
			public List<string>	MacAddr { get; set; }		// Ethernet接続されたPLCのMACAddress (ASCII)
			public RESPONSE()
			{
				Result = 0;
				Reserved = new Byte[3];
				MacAddr = new List<string>( 64 );
			}

			/// <summary>
			/// The layout read is one result byte, three reserved bytes, then up to 64 six-byte MAC
			/// entries, at most 388 bytes in all. A body with no bytes makes ReadByte throw, and
			/// the caller's catch reports that as ResponseError.
			/// </summary>
			public void Deserialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.Result		= br.ReadByte();				// 処理成功=0, 失敗(実行中など)=1
				this.Reserved	= br.ReadBytes( 3 );			// 32bitアライン用
				MacAddr = new List<string>();
				for( int i = 0; i < 64; i++){					// Ethernet接続されたPLCのMACAddress (ASCII)
					string mac = RenroNor.common.Convert.MacAddrToString( br.ReadBytes( 6 ) );
					// The list ends at the first entry that converts to twelve zeros. For example,
					// two real entries followed by a zero entry give a list of two, and the bytes
					// after it are not read.
					if( "000000000000" == mac )
						break;
					MacAddr.Add( mac.ToUpper() );
				}
			}
		}
		#endregion
	}
}
