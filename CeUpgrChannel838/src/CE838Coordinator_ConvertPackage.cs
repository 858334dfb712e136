/*
 * Wraps outgoing payloads into frames for the device type set in WorkWith and unwraps accepted
 * replies. SendAsync calls DataToG3 and ReceiveAsync calls G3ToData; in coordinator mode both pass
 * the bytes through untouched.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace CeUpgrChannel838
{
    public partial class CE838Coordinator
    {

        private byte[] DataToG3(byte[] data) 
        {
            byte messageType = 0; 

            switch (_settings.WorkWith)
            {
                // M1 and NCP frames hold the type, 0x80, an 8-byte address (most significant byte
                // first), the payload, and then the CRC of all of that, low byte first. The whole
                // is SLIP-escaped and wrapped in 0xC0.
                case DeviceType.M1:
                    messageType = (byte)DeviceType.M1; 
                    var message_M1 = new List<byte>() { messageType, 0x80 };
                    // Text that is not a decimal ulong leaves the address at 0; e.g. "12345"
                    // becomes 00 00 00 00 00 00 30 39 after the reverse.
                    ulong.TryParse(_currentDeviceAddress, out ulong number_M1);
                    var address_M1 = BitConverter.GetBytes(number_M1);
                    Array.Reverse(address_M1);
                    message_M1.AddRange(address_M1);
                    message_M1.AddRange(data);
                    ushort crc16_M1 = Helpers.Crc16(message_M1.ToArray());
                    message_M1.Add((byte)crc16_M1);
                    message_M1.Add((byte)(crc16_M1 >> 8));
                    return Helpers.Util_data_to_slip(message_M1.ToArray());


                case DeviceType.NCP:
                    messageType = (byte)DeviceType.NCP;
                    var message_NCP = new List<byte>() { messageType, 0x80 };
                    ulong.TryParse(_currentDeviceAddress, out ulong number_NCP);
                    var address_NCP = BitConverter.GetBytes(number_NCP);
                    Array.Reverse(address_NCP);
                    message_NCP.AddRange(address_NCP);
                    message_NCP.AddRange(data);
                    ushort crc16_NCP = Helpers.Crc16(message_NCP.ToArray());
                    message_NCP.Add((byte)crc16_NCP);
                    message_NCP.Add((byte)(crc16_NCP >> 8));
                    return Helpers.Util_data_to_slip(message_NCP.ToArray());


                case DeviceType.Meter:
                    messageType = (byte)DeviceType.Meter;
                    // Meter frames add a random byte from 0 to 254 and a zero byte after 0x80,
                    // which makes a 12-byte header before the payload.
                    var message_Meter = new List<byte>() { messageType, 0x80, (byte)new Random().Next(255), 0x00 };
                    ulong.TryParse(_currentDeviceAddress, out ulong number_Meter);
                    var address_Meter = BitConverter.GetBytes(number_Meter);
                    Array.Reverse(address_Meter);
                    message_Meter.AddRange(address_Meter);
                    message_Meter.AddRange(data);
                    ushort crc16_Meter = Helpers.Crc16(message_Meter.ToArray());
                    message_Meter.Add((byte)crc16_Meter);
                    message_Meter.Add((byte)(crc16_Meter >> 8));
                    return Helpers.Util_data_to_slip(message_Meter.ToArray());



                case DeviceType.Coordinator:
                    // Coordinator payloads go out as given, with no header, CRC or escaping.
                    return data;


                // SendAsync catches this and returns a connection error.
                default: throw new NotSupportedException($"Тип устройства {_settings.WorkWith} не поддерживается");
            }
        }



        private Memory<byte> G3ToData(Memory<byte> data)
        {

            // The accepted frame comes back exactly as read, delimiters and escapes included.
            if (_settings.WorkWith == DeviceType.Coordinator)
                return data;

            var unescaped = Helpers.Util_slip_to_data(data.Span);
            // Drops the 12-byte reply header (type, three bytes, 8-byte address, for every type, as
            // CheckAnswer reads it) and the 2-byte CRC; only requests have a 10-byte M1 or NCP header.
            var dataWithoutHeader = unescaped[12..^2];

            // ToArray copies the payload out of the unescaped scratch array; e.g. a 17-byte reply
            // yields its 3 payload bytes.
            return dataWithoutHeader.ToArray();
        }

    }
}
