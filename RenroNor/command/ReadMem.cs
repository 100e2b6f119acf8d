/*
 * Sends READ_MEM to read a block of PLC memory. Execute packs an address, a size and an alignment
 * into an eight-byte little-endian request. It sends the request to the PLC named by PlcMacAddress
 * or, when that is empty, through the addressless overload, and parses the reply into Response.
 * The reply echoes the three fields and carries up to 1024 data bytes. The layout has no result
 * byte, so the return value reflects only the exchange and the parsing.
 */
using System;
using System.IO;

namespace RenroNor.command
{
	internal class ReadMem :Command
	{
		public override ushort VendorCommandID_Req	{get{return 0xc111;}} // 49425(0xC111)
		public override ushort VendorCommandID_Res {get{return 0xc112;}} // 49426(0xC112)

		public ReadMem.RESPONSE Response {get ; set; } 

		public ReadMem( string SendIp, int SendPort, int RecivePort ) : base( SendIp, SendPort, RecivePort )
		{
			this.Response = new ReadMem.RESPONSE();
		}

		public bool Execute( string PlcMacAddress, int Address, int Size, int Alignment )
		{
			ReadMem.RESPONSE response = new ReadMem.RESPONSE();

			LastCommand = "READ_MEM";
			bool ret = Execute( PlcMacAddress, Address, Size, Alignment, out response );
			this.Response = response;
			return ret;
		}
		private bool Execute( string PlcMacAddress, int Address, int Size, int Alignment, out ReadMem.RESPONSE Response )
		{
			bool ret = false;
			Response = new ReadMem.RESPONSE();

			try
			{
				ReadMem.REQUEST request = new ReadMem.REQUEST();
				// These casts run unchecked by default, so out-of-range inputs wrap instead of
				// throwing. A Size of 70000 becomes 4464, and an Address of -1 becomes 0xFFFFFFFF.
				request.Address		= (uint)Address;
				request.Size		= (ushort)Size;
				request.Alignment	= (ushort)Alignment;

				byte[] sendCommand = RequestToBinary( request );
				byte[] reciveCommand;
				if( string.IsNullOrEmpty( PlcMacAddress ) ){
					ret = Execute( sendCommand, out reciveCommand );
				}else{
					ret = Execute( PlcMacAddress, sendCommand, out reciveCommand );
				}
				// Unlike the other commands, success here is not tied to any status field in the
				// reply.
				if( ret ){
					Response = BinaryToResponse( reciveCommand );
				}
			}
			catch
			{
				// An exception after a successful exchange can only come from parsing, so it is
				// reported as ResponseError.
				CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
				ret = false;
				Response = new ReadMem.RESPONSE();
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
		private ReadMem.RESPONSE BinaryToResponse( byte[] ReciveCommandBody )
		{
			ReadMem.RESPONSE response = new ReadMem.RESPONSE();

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
			public uint		Address { get; set; }
			public ushort	Size { get; set; }
			public ushort	Alignment { get; set; }
			public REQUEST()
			{
				Address		= 0;
				Size		= 0;
				Alignment	= 0;
			}

			public void Serialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryWriter bw = new System.IO.BinaryWriter( ms );
				// Address 0x1000, Size 16 and Alignment 4 are written as 00 10 00 00 10 00 04 00.
				bw.Write( this.Address );
				bw.Write( this.Size );
				bw.Write( this.Alignment );
			}
		}
		public class RESPONSE
		{
			public uint		Address { get; set; }
			public ushort	Size { get; set; }
			public ushort	Alignment { get; set; }
			public Byte[]	Data { get; set; }
			public RESPONSE()
			{
				this.Address	= 0;
				this.Size		= 0;
				this.Alignment	= 0;
				// The default holds 1024 zero bytes, so after a failure Data is all zeros rather
				// than empty.
				this.Data		= new Byte[1024];
			}

			public void Deserialize( System.IO.MemoryStream ms )
			{
				System.IO.BinaryReader br = new System.IO.BinaryReader( ms );
				this.Address	= br.ReadUInt32();
				this.Size		= br.ReadUInt16();
				this.Alignment	= br.ReadUInt16();
				// ReadBytes returns fewer than 1024 bytes if the body ends early, so Data.Length
				// can be smaller than 1024 and need not equal Size.
				this.Data		= br.ReadBytes(1024);
			}
		}
		#endregion
	}
}
