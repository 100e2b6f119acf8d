/*
 * Sends START_CHANNELESTIMATE and checks a one-byte result. Two MAC addresses are involved.
 * PlcMacAddress only chooses how the request is sent, with empty meaning the addressless base
 * overload. TargetPlcMacAddress is converted to bytes and placed in the request body, followed by
 * a two-byte reserved zero. A nonzero result, a failed exchange or an exception returns false and
 * sets CommandErrorCode.
 */
using System;
using System.IO;

namespace RenroNor.command
{
	internal class StartChannelEstimate :Command
	{
		public override ushort	VendorCommandID_Req	{get{return 0xA0E1;}} // 41185(0xA0E1)
		public override ushort	VendorCommandID_Res {get{return 0xA0E2;}} // 41186(0xA0E2)

		public StartChannelEstimate.RESPONSE Response {get ; set; } 

		public StartChannelEstimate( string SendIp, int SendPort, int RecivePort ) :base( SendIp, SendPort, RecivePort )
		{
			this.Response = new StartChannelEstimate.RESPONSE();
		}

		public bool Execute( string PlcMacAddress, string TargetPlcMacAddress )
		{
			StartChannelEstimate.RESPONSE response = new StartChannelEstimate.RESPONSE();

			LastCommand = "START_CHANNELESTIMATE";
			bool ret = Execute( PlcMacAddress, TargetPlcMacAddress, out response );
			this.Response = response;
			return ret;
		}
		private bool Execute( string PlcMacAddress, string TargetPlcMacAddress, out StartChannelEstimate.RESPONSE Response )
		{
			bool ret = false;
			Response = new StartChannelEstimate.RESPONSE();

			try
			{
				StartChannelEstimate.REQUEST request = new StartChannelEstimate.REQUEST();
				// The target address goes into the body, while PlcMacAddress is used only to pick
				// the overload below.
				request.PlcMacAddress = TargetPlcMacAddress;

				byte[] sendCommand = RequestToBinary( request );
				byte[] reciveCommand;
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
				// ret true here means the exchange completed, so the exception came from parsing
				// and is reported as ResponseError.
				this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new StartChannelEstimate.RESPONSE();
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
		private StartChannelEstimate.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			StartChannelEstimate.RESPONSE response = new StartChannelEstimate.RESPONSE();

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
			public string	PlcMacAddress { get; set; }
			public UInt16	Reserved { get; set; }	// 32bitアライン用

			public REQUEST()
			{
				PlcMacAddress = "";
				Reserved = 0;
			}

			public void Serialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter( ms );
				// The MAC bytes are written raw, with no length prefix, and are followed by
				// Reserved as two little-endian bytes.
				bw.Write( RenroNor.common.Convert.MacAddrToBytes( this.PlcMacAddress ) );
				bw.Write( this.Reserved );
			}
		}
		public class RESPONSE
		{
			public byte		Result { get; set; }	// 処理成功=0, 失敗(実行中など)=1
			public Byte[]	Reserved { get; set; }	// 32bitアライン用
			public RESPONSE()
			{
				// A default Result of 0 reads as success, so after a failure use Execute's return
				// value rather than Response.Result.
				Result = 0;
				Reserved = new Byte[3];
			}

			public void Deserialize( System.IO.MemoryStream ms )
			{
				// Only a missing result byte throws. If the body ends early, ReadBytes simply
				// returns a shorter Reserved array.
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.Result		= br.ReadByte();				// 処理成功=0, 失敗(実行中など)=1
				this.Reserved	= br.ReadBytes( 3 );			// 32bitアライン用
			}
		}
		#endregion
	}
}
