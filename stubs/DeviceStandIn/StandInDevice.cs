// Stand-in for a metering device (hardware, not rebuilt here): what every device kind shares - the
// blocks it holds, the version it reports, blocks it is told to drop, never answering, and the IEC
// direct-access opening (001 DirectAccess) that may sit in front of the device's own protocol.
// A kind turns the bytes of one request into its reply bytes (null: no reply); transports (TCP
// here) only move bytes and use FrameLength to cut a byte stream into requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
	public abstract class StandInDevice
	{
		/// <summary>Blocks held, by the key each kind gives them; the image is their concatenation.</summary>
		protected readonly SortedDictionary<int, byte[]> Blocks = new SortedDictionary<int, byte[]>();
		private int _iecStep;
		private bool _directAccessOpen;

		/// <summary>Version the device reports, "a.b.c.d".</summary>
		public string Version { get; set; } = "1.0.0.0";
		/// <summary>Version after a good apply, for kinds whose image carries none (coordinator, m1).</summary>
		public string VersionAfterUpdate { get; set; } = "2.0.0.0";
		/// <summary>Device address: the IEC address (m1) or the MAC (mcp).</summary>
		public ulong Address { get; set; } = 1;
		/// <summary>Blocks dropped (neither kept nor answered) the first time each arrives.</summary>
		public HashSet<int> DropBlocks { get; } = new HashSet<int>();
		/// <summary>Receives requests and never answers.</summary>
		public bool Silent { get; set; }
		/// <summary>The device protocol is reached only after the IEC direct-access opening.</summary>
		public bool IecDirectAccess { get; set; }
		public string IecPassword { get; set; } = "777777";

		/// <summary>The image as held: the blocks' data in block order.</summary>
		public byte[] Image
		{
			get { lock (Blocks) return Blocks.Values.SelectMany(b => b).ToArray(); }
		}

		/// <summary>Kinds: coordinator (008), m1 (010), m2 (011), mcp (014).</summary>
		public static StandInDevice Create(string kind) => kind switch
		{
			"coordinator" => new CoordinatorDevice(),
			"m1" => new M1Device(),
			"m2" => new M2Device(),
			"mcp" => new McpDevice(),
			_ => throw new ArgumentException($"unknown device kind {kind}")
		};

		/// <summary>Length of the complete request at the start of a stream buffer, 0 if it is not complete yet.</summary>
		public int FrameLength(ReadOnlySpan<byte> buffer)
		{
			lock (Blocks)
				return InIec(buffer) ? IecFrameLength(buffer) : DeviceFrameLength(buffer);
		}

		/// <summary>Bytes of one request in, reply bytes out (null: no reply).</summary>
		public byte[] Handle(byte[] request)
		{
			lock (Blocks)
			{
				if (Silent)
					return null;
				return InIec(request) ? Iec(request) : Reply(request);
			}
		}

		protected abstract int DeviceFrameLength(ReadOnlySpan<byte> buffer);
		protected abstract byte[] Reply(byte[] request);

		protected bool Drop(int block) => DropBlocks.Remove(block);

		protected byte[] VersionBytes() => Version.Split('.').Select(byte.Parse).ToArray();

		/// <summary>Poly 0x8005, high bit first, no reflection, no final XOR.</summary>
		public static ushort Crc16(ReadOnlySpan<byte> data, ushort crc)
		{
			foreach (var b in data)
			{
				crc ^= (ushort)(b << 8);
				for (int i = 0; i < 8; i++)
					crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x8005) : (ushort)(crc << 1);
			}
			return crc;
		}

		/// <summary>CRC-32 (IEEE 802.3, reflected, 0xEDB88320).</summary>
		public static uint Crc32(ReadOnlySpan<byte> data)
		{
			uint crc = 0xFFFFFFFF;
			foreach (var b in data)
			{
				crc ^= b;
				for (int i = 0; i < 8; i++)
					crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
			}
			return ~crc;
		}

		/// <summary>A SLIP frame C0 ... C0 (bytes before it are skipped with it).</summary>
		protected static int SlipFrameLength(ReadOnlySpan<byte> buffer)
		{
			int start = buffer.IndexOf((byte)0xC0);
			if (start < 0)
				return buffer.Length;
			int end = buffer[(start + 1)..].IndexOf((byte)0xC0);
			if (end < 0)
				return 0;
			// C0 C0: the second one opens the next frame.
			return end == 0 ? start + 1 : start + end + 2;
		}

		protected static byte[] Unslip(byte[] frame)
		{
			var data = new List<byte>();
			for (int i = Array.IndexOf(frame, (byte)0xC0) + 1; i < frame.Length && frame[i] != 0xC0; i++)
			{
				if (frame[i] == 0xDB && i + 1 < frame.Length)
					data.Add(frame[++i] == 0xDC ? (byte)0xC0 : (byte)0xDB);
				else
					data.Add(frame[i]);
			}
			return data.ToArray();
		}

		protected static byte[] Slip(IEnumerable<byte> data)
		{
			var frame = new List<byte> { 0xC0 };
			foreach (var b in data)
				frame.AddRange(b == 0xC0 ? new byte[] { 0xDB, 0xDC } : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b });
			frame.Add(0xC0);
			return frame.ToArray();
		}

		// IEC direct access: break "!!!!" closes it; "/?!" → identification, ACK option → P0,
		// P1 (password) → ACK, W1 CMDDI(...) → ACK, then B0 ends the IEC session and opens direct
		// access. Requests come with even parity (masked here); replies go out with it.
		private bool InIec(ReadOnlySpan<byte> buffer)
			=> IecDirectAccess && (!_directAccessOpen || buffer.Length > 0 && buffer[0] == '!');

		private static int IecFrameLength(ReadOnlySpan<byte> buffer)
		{
			int first = buffer[0] & 0x7F;
			if (first == '!')
				return buffer.Length >= 4 ? 4 : 0;
			// SOH ... ETX BCC, or a line ending in LF
			int end = first == 0x01 ? IndexOf7(buffer, 0x03) + 1 : IndexOf7(buffer, '\n');
			return end < 0 || end >= buffer.Length ? 0 : end + 1;
		}

		private static int IndexOf7(ReadOnlySpan<byte> buffer, int value)
		{
			for (int i = 0; i < buffer.Length; i++)
				if ((buffer[i] & 0x7F) == value)
					return i;
			return -2;
		}

		private byte[] Iec(byte[] request)
		{
			var text = Encoding.ASCII.GetString(request.Select(b => (byte)(b & 0x7F)).ToArray());
			if (text == "!!!!")
			{
				_directAccessOpen = false;
				_iecStep = 0;
			}
			else if (text.StartsWith("/?"))
			{
				_iecStep = 1;
				return Parity("/EMR5STANDIN\r\n");
			}
			else if (text[0] == '\u0006' && _iecStep == 1)
			{
				_iecStep = 2;
				return Parity(Bcc($"\u0001P0\u0002({Address % 100000000:D8})\u0003"));
			}
			else if (text.StartsWith("\u0001P1\u0002(") && _iecStep == 2)
			{
				_iecStep = text[5..text.IndexOf(')')] == IecPassword ? 3 : 0;
				return Parity(_iecStep == 3 ? "\u0006" : Bcc("\u0002(ERR)\u0003"));
			}
			else if (text.StartsWith("\u0001W1\u0002CMDDI(") && _iecStep == 3)
			{
				_iecStep = 4;
				return Parity("\u0006");
			}
			else if (text.StartsWith("\u0001B0\u0003"))
			{
				_directAccessOpen = _iecStep == 4;
				_iecStep = 0;
			}
			return null;
		}

		/// <summary>Appends the BCC: XOR after the first SOH/STX through ETX, 7 bits.</summary>
		protected static string Bcc(string message)
		{
			int bcc = 0;
			foreach (var c in message[1..])
				bcc ^= c;
			return message + (char)(bcc & 0x7F);
		}

		protected static byte[] Parity(string message) => Encoding.ASCII.GetBytes(message)
			.Select(b => (byte)(b | (System.Numerics.BitOperations.PopCount(b) & 1) << 7)).ToArray();
	}
}
