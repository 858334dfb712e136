// Stand-in for the CE901 Bluetooth module (hardware) on the serial line of the CE901 channel (004),
// in front of the metering device it links to. "set_program_mode" / "end_program_mode" (no reply)
// enter and leave program mode; in it the module answers an IEC dialogue (requests with even
// parity in bit 7, masked here; replies sent with it): "/?!" → "/EMR5CE901", ACK option → P0,
// P1 (password) → ACK, then R1 IDPAS() / RSSI_(), W1 IDPAS(..) / CONPS(..) / APPLY() (the written
// pairing id and password take effect at APPLY). Outside program mode the bytes pass raw to the
// meter when the module is linked (its IDPAS is the meter's address, 9 digits), else each request
// is answered "No partner" (the channel looks for "No par").
using System;
using System.Linq;
using System.Text;

namespace DeviceStandIn
{
	public class CE901Module : StandInDevice
	{
		private const string SetProgramMode = "set_program_mode";
		private const string EndProgramMode = "end_program_mode";
		private bool _programMode;
		private int _step;
		private string _writtenIdpas, _writtenConps;

		/// <summary>The meter behind the module.</summary>
		public StandInDevice Meter { get; }
		/// <summary>Pairing id stored in the module: the address of the meter it links to.</summary>
		public string Idpas { get; set; } = "000000000";
		/// <summary>Pairing password stored in the module.</summary>
		public string Conps { get; set; } = "";

		public bool Linked => Idpas == Meter.Address.ToString("D9");

		public CE901Module(StandInDevice meter) => Meter = meter;

		protected override int DeviceFrameLength(ReadOnlySpan<byte> buffer)
		{
			var text = Text(buffer);
			foreach (var command in new[] { SetProgramMode, EndProgramMode })
				if (command.StartsWith(text[..Math.Min(text.Length, command.Length)], StringComparison.Ordinal))
					return text.Length >= command.Length ? command.Length : 0;
			if (!_programMode)
				return Meter.FrameLength(buffer);
			// SOH ... ETX BCC, or a line ending in LF
			int end = text[0] != '\u0001' ? text.IndexOf('\n') : text.IndexOf('\u0003') is var etx && etx >= 0 ? etx + 1 : -1;
			return end < 0 || end >= text.Length ? 0 : end + 1;
		}

		protected override byte[] Reply(byte[] request)
		{
			var text = Text(request);
			if (text == SetProgramMode || text == EndProgramMode)
			{
				_programMode = text == SetProgramMode;
				_step = 0;
				return null;
			}
			if (!_programMode)
				return Linked ? Meter.Handle(request) : Encoding.ASCII.GetBytes("No partner\r\n");
			if (text.StartsWith("/?", StringComparison.Ordinal))
			{
				_step = 1;
				return Parity("/EMR5CE901\r\n");
			}
			if (text[0] == '\u0006' && _step == 1)
			{
				_step = 2;
				return Parity(Bcc("\u0001P0\u0002(12345678)\u0003"));
			}
			if (text.StartsWith("\u0001P1\u0002(", StringComparison.Ordinal) && _step == 2)
			{
				_step = text[5..text.IndexOf(')')] == IecPassword ? 3 : 0;
				return Parity(_step == 3 ? "\u0006" : Bcc("\u0002(ERR)\u0003"));
			}
			if (_step != 3 || text.Length < 5 || text[0] != '\u0001' || text[3] != '\u0002')
				return null;
			int open = text.IndexOf('('), close = text.IndexOf(')', Math.Max(open, 0));
			if (open < 4 || close < 0)
				return null;
			var command = text[4..open];
			var argument = text[(open + 1)..close];
			switch (text[1..3] + command)
			{
				case "R1IDPAS":
					return Parity(Bcc($"\u0002IDPAS({Idpas})\u0003"));
				case "R1RSSI_":
					return Parity(Bcc($"\u0002RSSI_({(Linked ? "-60" : "0")})\u0003"));
				case "W1IDPAS":
					_writtenIdpas = argument;
					return Parity("\u0006");
				case "W1CONPS":
					_writtenConps = argument;
					return Parity("\u0006");
				case "W1APPLY":
					Idpas = _writtenIdpas ?? Idpas;
					Conps = _writtenConps ?? Conps;
					return Parity("\u0006");
			}
			return Parity(Bcc("\u0002(ERR)\u0003"));
		}

		private static string Text(ReadOnlySpan<byte> bytes)
		{
			var chars = new char[bytes.Length];
			for (int i = 0; i < bytes.Length; i++)
				chars[i] = (char)(bytes[i] & 0x7F);
			return new string(chars);
		}
	}
}
