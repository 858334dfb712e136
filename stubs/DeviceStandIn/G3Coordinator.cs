// Stand-in for the G3 PLC coordinator (hardware) reached by the "G3 CE838" channel (003) over TCP
// (served by TcpDeviceServer on 127.0.0.1): takes SLIP frames. A frame whose first byte is 0x46
// (M1) or 0x45 (NCP) is for a module behind the coordinator: type, 0x80, 8-byte big-endian address, payload, CRC-16
// (start 0xFFFF, low byte first). Its payload goes to the module (the StandInDevice) and the
// module's reply comes back as type, 0x80, 00, 00, the module's address (8 bytes, big-endian),
// the reply, CRC-16 (start 0xFFFF) of all that, high byte first, in SLIP. Any other frame is a
// command to the coordinator itself (the WorkWith Coordinator mode, flashed by 008): the device
// then is the coordinator and gets the frame as it came.
using System;
using System.Linq;

namespace DeviceStandIn
{
	public sealed class G3Coordinator : StandInDevice
	{
		/// <summary>The module behind the coordinator, or the coordinator itself (Coordinator mode).</summary>
		public StandInDevice Device { get; }

		public G3Coordinator(StandInDevice device) => Device = device;

		protected override int DeviceFrameLength(ReadOnlySpan<byte> buffer) => SlipFrameLength(buffer);

		protected override byte[] Reply(byte[] frame)
		{
			var data = Unslip(frame);
			if (data.Length < 12 || (data[0] != 0x45 && data[0] != 0x46)
				|| Crc16(data.AsSpan(0, data.Length - 2), 0xFFFF) != (data[^2] | data[^1] << 8))
				return Device.Handle(frame);
			var reply = Device.Handle(data[10..^2]);
			if (reply == null)
				return null;
			var address = BitConverter.GetBytes(Device.Address).Reverse();
			var message = new byte[] { data[0], 0x80, 0, 0 }.Concat(address).Concat(reply).ToArray();
			var crc = Crc16(message, 0xFFFF);
			return Slip(message.Append((byte)(crc >> 8)).Append((byte)crc));
		}
	}
}
