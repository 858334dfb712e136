/*
 * Sends a stored image to a device block by block over MCP packets, keeping the whole session in
 * static fields. A caller sets the MAC and block size, loads the image with store_image, then
 * calls a req_ method. That method fills the shared mcp_buf, returns its length (0 on error), and
 * the bytes are fetched with copy_mcp_buf. Replies go through answer_check, which checks header,
 * CRC16 and MAC in that same buffer, then updates block counts, the 512-byte block map, device
 * identifiers or the last error code. When need_NNCL is nonzero, outgoing packets are wrapped by
 * Pack_to_NNCL and replies unwrapped by Unpack_from_NNCL.
 */
namespace Device_MCP
{
    using System;
    using CeUpgraderCommon;

    /// <summary>
    /// MCP itself tests the static need_NNCL field rather than this property.
    /// </summary>
    public class MCPSettings : ProtocolSettings
    {
        public bool NeedNNCL { get; set; } = false;
    }

    public class MCP
    {
        /// <summary>
        /// Identifiers read from the loaded image by store_image; image_SCSD_V2 is also sent in
        /// bytes 4..7 of every request.
        /// </summary>
        private static uint image_SCSD_V0 = 0U;
        private static uint image_SCSD_V1 = 0U;
        private static uint image_SCSD_V2 = 0U;
        /// <summary>
        /// Identifiers reported by the device in a WHOIS reply.
        /// </summary>
        public static uint device_SCSD_V0 = 0U;
        public static uint device_SCSD_V1 = 0U;
        public static uint device_SCSD_V2 = 0U;
        public static uint device_SCSD_V3 = 0U;
        /// <summary>
        /// Set by a status reply: 1 when the device's data length, identifier bytes or block size
        /// differ from the stored ones, else 0.
        /// </summary>
        public static uint need_Init = 0U;
        private static uint image_full_len = 0U;
        private static uint image_data_len = 0U;
        /// <summary>
        /// Number of blocks the image data splits into; last_block_num is copied from a status
        /// reply.
        /// </summary>
        public static uint MAX_block_num = 0U;
        private static uint data_addr = 0U;
        private static uint data_block_num = 0U;
        public static uint last_block_num = 0U;
        /// <summary>
        /// Byte offset into the device's block map that the next map read request asks for.
        /// </summary>
        private static uint readed_block_bytes = 0U;
        private static byte last_cmd = 0;
        /// <summary>
        /// Shared by requests and replies: each req_ call and each answer_check overwrites it.
        /// </summary>
        private static byte[] mcp_buf = new byte[1024];
        private static byte[] staf_buf = new byte[1024];
        private static byte[] image_buf = new byte[IMAGE_MAX_LEN];
        /// <summary>
        /// One bit per block, least significant bit first, so 512 bytes track 4096 blocks.
        /// </summary>
        private static byte[] blocks_bits = new byte[512];
        /// <summary>
        /// A value of 0 makes answer_check accept a reply from any MAC.
        /// </summary>
        private static uint MCP_MAC = 0;
        /// <summary>
        /// Bytes of image data per block; an INIT request requires a multiple of 16 of at least
        /// 128.
        /// </summary>
        private static uint MCP_peace_len = 0U;
        public static uint last_err_code = 0;
        private const uint IMAGE_MAX_LEN = 1048576U;
        private const byte MCP_HEADER = 7;
        private const byte MCP_VER = 1;
        private const byte C0_BYTE = 192;
        private const byte IMAGE_SHIFT = 54;

        /// <summary>
        /// Nonzero wraps every outgoing packet and unwraps every reply in the NNCL frame.
        /// </summary>
        public static uint need_NNCL = 0U;

        /// <summary>
        /// Returns 0 when the reply is too short, unwrapping fails or the command is unknown.
        /// Returns 0xFFFF when the 192/7/1 start, CRC, code 145, the 0xFFFFFFFF field or MAC
        /// mismatch, or a map offset is out of range. Otherwise it returns 24 for status, 1 for
        /// WHOIS or map replies, and 2 for an error reply. It overwrites mcp_buf, so a built
        /// request must be copied out first.
        /// </summary>
        public static uint answer_check(
            ref byte[] data,
            uint recieved_len)
        {
            uint value = 0;
            ushort result = 0;
            ushort ch_crc16 = 0;
            ushort index = 0;
            byte flag_err = 0;
            byte flag_err_end = 0;

            // Checking the length against both arrays first keeps the copy below in bounds.
            if (recieved_len < 10 || recieved_len > mcp_buf.Length || recieved_len > data.Length)
            {
                return 0;
            }
            Array.Copy(data, 0, mcp_buf, 0, recieved_len);
            if (need_NNCL != 0)
            {
                // Unwrapping replaces mcp_buf and recieved_len with the inner packet, so the
                // 10-byte minimum is checked again.
                Unpack_from_NNCL(ref recieved_len);
                if (recieved_len < 10)
                {
                    return 0;
                }
            }
            if (mcp_buf[index++] != C0_BYTE)
            {
                flag_err = 1;
            }
            if (mcp_buf[index++] != MCP_HEADER)
            {
                flag_err = 1;
            }
            if (mcp_buf[index++] != MCP_VER)
            {
                flag_err = 1;
            }
            // The CRC spans offset 1 to recieved_len - 3, the same span the send side covers:
            // everything but the leading 192 and the two CRC bytes, stored little-endian at the
            // end.
            value = CRC_class.CRC_Crc16(ref mcp_buf, 1, (ushort)(recieved_len - 3));
            ch_crc16 = mcp_buf[recieved_len - 2];
            ch_crc16 = (ushort)(ch_crc16 | (mcp_buf[recieved_len - 1] << 8));
            if (value != ch_crc16)
            {
                flag_err = 1;
            }
            if ((MCP_CODES)mcp_buf[index++] != (MCP_CODES.MCP_OTK_PING_CODE | (MCP_CODES)0x80))
            {
                flag_err = 1;
            }
            value = mcp_buf[index++];
            value |= (uint)(mcp_buf[index++] << 8);
            value |= (uint)(mcp_buf[index++] << 16);
            value |= (uint)(mcp_buf[index++] << 24);
            if (value != 0xFFFFFFFF)
            {
                flag_err = 1;
            }
            result = mcp_buf[index++];
            result |= (ushort)(mcp_buf[index++] << 8);
            value = mcp_buf[index++];
            value |= (uint)(mcp_buf[index++] << 8);
            value |= (uint)(mcp_buf[index++] << 16);
            value |= (uint)(mcp_buf[index++] << 24);
            // With MCP_MAC still 0 any address passes.
            if ((MCP_MAC != value) && (MCP_MAC != 0))
            {
                flag_err = 1;
            }
            // all ok - good answer
            if (flag_err == 0)
            {
                last_err_code = 0;
                // index stays at 14 here, so the case offsets below count from the command byte.
                switch ((MCP_CODES)(mcp_buf[index]))
                {
                    case MCP_CODES.MCP_FU_STATUS_CODE:
                        {
                            // Each stored value is compared before it is adopted when 0, so a
                            // status reply before store_image still ends with need_Init = 1 unless
                            // the device also reports 0.
                            result = 24;
                            value = mcp_buf[index + 5];
                            value |= (uint)(mcp_buf[index + 6] << 8);
                            value |= (uint)(mcp_buf[index + 7] << 16);
                            value |= (uint)(mcp_buf[index + 8] << 24);
                            if (image_data_len != value)
                            {
                                flag_err_end = 1;
                            }
                            if (image_data_len == 0)
                            {
                                image_data_len = value;
                            }
                            value = mcp_buf[index + 13];
                            if (image_SCSD_V0 != value)
                            {
                                flag_err_end = 1;
                            }
                            value = mcp_buf[index + 14];
                            if (image_SCSD_V1 != value)
                            {
                                flag_err_end = 1;
                            }
                            value = mcp_buf[index + 15];
                            value |= (uint)(mcp_buf[index + 16] << 8);
                            // This 16-bit value is only adopted, never compared.
                            if (image_SCSD_V2 == 0)
                            {
                                image_SCSD_V2 = value;
                            }
                            value = mcp_buf[index + 18];
                            value |= (uint)(mcp_buf[index + 19] << 8);
                            if (MCP_peace_len != value)
                            {
                                flag_err_end = 1;
                            }
                            if (MCP_peace_len == 0)
                            {
                                MCP_peace_len = value;
                            }
                            if (MAX_block_num == 0)
                            {
                                // Ceiling division: 1000 data bytes in 128-byte blocks give (1000
                                // + 127) / 128 = 8 blocks.
                                MAX_block_num = (image_data_len + MCP_peace_len - 1) / MCP_peace_len;
                            }
                            last_block_num = mcp_buf[index + 20];
                            last_block_num |= (uint)(mcp_buf[index + 21] << 8);
                            last_block_num |= (uint)(mcp_buf[index + 22] << 16);
                            last_block_num |= (uint)(mcp_buf[index + 23] << 24);
                            if (0 == flag_err_end)
                            {
                                need_Init = 0;
                            }
                            else
                            {
                                need_Init = 1;
                            } // Error "SCSD error"
                        }
                        break;

                    case MCP_CODES.MCP_FU_INTEGR_CODE:
                        // The reply carries a byte offset into blocks_bits, and 128 map bytes
                        // follow at index + 7; any offset above 384 would pass the 512-byte map
                        // and makes the result 0xFFFF.
                        value = mcp_buf[index + 3];
                        value |= (uint)(mcp_buf[index + 4] << 8);
                        if (value + 128U > (uint)blocks_bits.Length)
                        {
                            flag_err = 1;
                            // This break leaves the switch, skipping the copy.
                            break;
                        }
                        Array.Copy(mcp_buf, index + 7, blocks_bits, value, 128);
                        result = 1;
                        break;

                    case MCP_CODES.MCP_WHOIS_CODE:
                        {
                            device_SCSD_V0 = mcp_buf[index + 3];
                            device_SCSD_V1 = mcp_buf[index + 4];
                            device_SCSD_V2 = mcp_buf[index + 5];
                            device_SCSD_V2 |= (uint)(mcp_buf[index + 6] << 8);
                            device_SCSD_V2 |= (uint)(mcp_buf[index + 7] << 16);
                            device_SCSD_V2 |= (uint)(mcp_buf[index + 8] << 24);
                            device_SCSD_V3 = mcp_buf[index + 9];
                        }
                        result = 1;
                        break;

                    case MCP_CODES.MCP_ERROR_CODE:
                        last_err_code = mcp_buf[index + 1];
                        result = 2;
                        break;

                    default:
                        result = 0;
                        break;
                }
            }
            if (flag_err != 0)
            {
                result = 0xFFFF;
            }
            return result;
        }

        public static void set_MAC(uint val)
        {
            MCP_MAC = val;
        }

        public static void set_data_peace_len(uint val)
        {
            MCP_peace_len = val;
        }

        public static uint req_PING()
        {
            return _create_MCP_packet((byte)MCP_CODES.MCP_WHOIS_CODE);
        }

        public static uint req_INIT()
        {
            return _create_MCP_packet((byte)MCP_CODES.MCP_FU_INIT_CODE);
        }

        public static uint req_STATUS()
        {
            return _create_MCP_packet((byte)MCP_CODES.MCP_FU_STATUS_CODE);
        }

        /// <summary>
        /// num is the map byte offset sent in the request; offsets 0, 128, 256 and 384 together
        /// cover all 512 bytes answer_check can store.
        /// </summary>
        public static uint req_READ_BLOCKS(uint num)
        {
            readed_block_bytes = num;
            return _create_MCP_packet((byte)MCP_CODES.MCP_FU_INTEGR_CODE);
        }

        public static uint req_APPLY()
        {
            return _create_MCP_packet((byte)MCP_CODES.MCP_FU_APPLAY_CODE);
        }

        /// <summary>
        /// Only the low 16 bits of num are sent, but the full value picks the image offset.
        /// </summary>
        public static uint req_SEND_Block(uint num)
        {
            data_block_num = num;
            return _create_MCP_packet((byte)MCP_CODES.MCP_FU_DATA_CODE);
        }

        /// <summary>
        /// len should be the return value of the req_ call that just built the packet, and this
        /// must run before answer_check reuses mcp_buf.
        /// </summary>
        public static void copy_mcp_buf(ref byte[] buf, uint len)
        {
            System.Array.Copy(mcp_buf, 0, buf, 0, len);
        }

        /// <summary>
        /// Scans the map from bit 0 for the first clear bit, sets it and returns its number. With
        /// byte 0 = 0xFF and byte 1 = 0x03 it returns 10 and sets bit 2 of byte 1.
        /// </summary>
        private static uint _map_get_first_block_num()
        {
            uint _num = 0;

            for (int i = 0; i < blocks_bits.Length; i++)
            {
                if ((blocks_bits[i] & 0x01) == 0)
                {
                    blocks_bits[i] |= 0x01;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x02) == 0)
                {
                    blocks_bits[i] |= 0x02;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x04) == 0)
                {
                    blocks_bits[i] |= 0x04;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x08) == 0)
                {
                    blocks_bits[i] |= 0x08;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x10) == 0)
                {
                    blocks_bits[i] |= 0x10;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x20) == 0)
                {
                    blocks_bits[i] |= 0x20;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x40) == 0)
                {
                    blocks_bits[i] |= 0x40;
                    break;
                }
                _num++;
                if ((blocks_bits[i] & 0x80) == 0)
                {
                    blocks_bits[i] |= 0x80;
                    break;
                }
                _num++;
                // Checked only after a whole byte, so the result can pass MAX_block_num; a result
                // of MAX_block_num or more means every bit below it was already set.
                if (_num > MAX_block_num)
                {
                    break;
                }
            }
            return _num;
        }

        /// <summary>
        /// Writes a 15-byte head: 192, 7, 1, code 17, image_SCSD_V2, a 2-byte length filled in
        /// last, MAC and cmd. The command's payload and a little-endian CRC16 follow. On error the
        /// buffer is still filled but 0 is returned, which callers must treat as no packet.
        /// </summary>
        private static uint _create_MCP_packet(byte cmd)
        {
            uint _j = 0;
            uint _len = 0;
            byte error = 0;

            mcp_buf[_j++] = C0_BYTE;
            mcp_buf[_j++] = MCP_HEADER;
            mcp_buf[_j++] = MCP_VER;

            mcp_buf[_j++] = (byte)MCP_CODES.MCP_OTK_PING_CODE;
            mcp_buf[_j++] = (byte)(image_SCSD_V2 >> 0);
            mcp_buf[_j++] = (byte)(image_SCSD_V2 >> 8);
            mcp_buf[_j++] = (byte)(image_SCSD_V2 >> 16);
            mcp_buf[_j++] = (byte)(image_SCSD_V2 >> 24);

            mcp_buf[_j++] = 0;
            mcp_buf[_j++] = 0;
            mcp_buf[_j++] = (byte)(MCP_MAC >> 0);
            mcp_buf[_j++] = (byte)(MCP_MAC >> 8);
            mcp_buf[_j++] = (byte)(MCP_MAC >> 16);
            mcp_buf[_j++] = (byte)(MCP_MAC >> 24);

            mcp_buf[_j++] = cmd;
            last_cmd = cmd;

            switch (cmd)
            {
                case (byte)MCP_CODES.MCP_FU_INIT_CODE:
                    // INIT needs a non-empty image from store_image whose first byte is 1.
                    if (image_full_len != 0)
                    {
                        if (image_buf[0] == 1)
                        {
                            // Starting a new upload drops any block map read earlier.
                            System.Array.Clear(blocks_bits, 0, blocks_bits.Length);
                            if ((MCP_peace_len % 16) != 0)
                            {
                                error = 1;
                            }
                            if (MCP_peace_len < 128)
                            {
                                error = 1;
                            }
                            mcp_buf[_j++] = (byte)(MCP_peace_len);
                            mcp_buf[_j++] = (byte)(MCP_peace_len >> 8);

                            // Image byte 6 gives how many header bytes, from offset 8, go into the
                            // request; it must be 1 to 100.
                            _len = image_buf[6];
                            if (_len == 0 || _len > 100)
                            {
                                error = 1;
                            }
                            System.Array.Copy(image_buf, 8, mcp_buf, _j, _len);
                            _j = _j + _len;
                            image_data_len = image_buf[26];
                            image_data_len |= (uint)(image_buf[27] << 8);
                            image_data_len |= (uint)(image_buf[28] << 16);
                            image_data_len |= (uint)(image_buf[29] << 24);
                            MAX_block_num = (image_data_len + MCP_peace_len - 1) / MCP_peace_len;
                        }
                        else
                        {
                            error = 1;
                        }
                    }
                    else
                    {
                        error = 1;
                    }
                    break;

                case (byte)MCP_CODES.MCP_FU_DATA_CODE:
                    // With 1000 data bytes and 128-byte blocks, block 7 starts at 896 and sends
                    // the last 104 bytes. Block 8 starts at 1024, past the end, and yields no
                    // packet.
                    data_addr = data_block_num * MCP_peace_len;
                    mcp_buf[_j++] = (byte)(data_block_num);
                    mcp_buf[_j++] = (byte)(data_block_num >> 8);

                    if (data_addr < image_data_len)
                    {
                        if ((data_addr + MCP_peace_len) > image_data_len)
                        {
                            _len = image_data_len - data_addr;
                            // Block data starts IMAGE_SHIFT bytes into image_buf, after the header
                            // fields store_image reads.
                            System.Array.Copy(image_buf, IMAGE_SHIFT + data_addr, mcp_buf, _j, _len);
                            _j = _j + _len;
                        }
                        else
                        {
                            System.Array.Copy(image_buf, IMAGE_SHIFT + data_addr, mcp_buf, _j, MCP_peace_len);
                            _j = _j + MCP_peace_len;
                        }
                    }
                    else
                    {
                        error = 1;
                    }
                    break;

                case (byte)MCP_CODES.MCP_FU_INTEGR_CODE:
                    // Asks for 128 map bytes (0x0080 little-endian) from the offset set by
                    // req_READ_BLOCKS.
                    mcp_buf[_j++] = 0x80;
                    mcp_buf[_j++] = 0x00;
                    mcp_buf[_j++] = (byte)(readed_block_bytes);
                    mcp_buf[_j++] = (byte)(readed_block_bytes >> 8);
                    break;

                default:
                    break;
            }
            // Counts from offset 10 (MAC, command, payload) plus the 2 CRC bytes: a STATUS request
            // has _j = 15 here, giving 7 and a 17-byte packet.
            _len = _j - 10 + 2;
            mcp_buf[8] = (byte)(_len);
            mcp_buf[9] = (byte)(_len >> 8);

            // The CRC starts at offset 1, leaving out the leading 192.
            _len = CRC_class.CRC_Crc16(ref mcp_buf, 1, (ushort)(_j - 1));
            mcp_buf[_j++] = (byte)(_len);
            mcp_buf[_j++] = (byte)(_len >> 8);

            if (error != 0)
            {
                _j = 0;
            }
            else
            {
                if (need_NNCL != 0)
                {
                    // Wrapping rewrites mcp_buf and enlarges _j to the framed length.
                    Pack_to_NNCL(ref _j);
                }
            }
            return _j;
        }

        /// <summary>
        /// Reads little-endian header fields: identifier bytes at 8 and 10, a 32-bit identifier at
        /// 12..15 and the data length at 26..29. data must hold at least len bytes.
        /// set_data_peace_len must have set a nonzero block size first, since MAX_block_num divides
        /// by it.
        /// </summary>
        public static void store_image(byte[] data, uint len)
        {
            uint i;

            image_full_len = len;
            // A length of 1 MiB or more clears image_full_len, so later INIT requests fail, and
            // throws.
            if (image_full_len < IMAGE_MAX_LEN)
            {
                for (i = 0; i < image_full_len; i++)
                {
                    image_buf[i] = data[i];
                }
                image_SCSD_V0 = image_buf[8];
                image_SCSD_V1 = image_buf[10];
                image_SCSD_V2 = image_buf[12];
                image_SCSD_V2 |= (uint)(image_buf[13] << 8);
                image_SCSD_V2 |= (uint)(image_buf[14] << 16);
                image_SCSD_V2 |= (uint)(image_buf[15] << 24);

                image_data_len = image_buf[26];
                image_data_len |= (uint)(image_buf[27] << 8);
                image_data_len |= (uint)(image_buf[28] << 16);
                image_data_len |= (uint)(image_buf[29] << 24);
                MAX_block_num = (image_data_len + MCP_peace_len - 1) / MCP_peace_len;
            }
            else
            {
                image_full_len = 0;
                throw new ArgumentOutOfRangeException(nameof(len), len, "Образ не помещается в буфер 1 МБ");
            }
        }

        public static void get_map(ref byte[] data)
        {
            // data must hold at least 512 bytes.
            Array.Copy(blocks_bits, data, blocks_bits.Length);
        }

        /// <summary>
        /// Builds a 14-byte prefix (192, nine fixed bytes, MAC), then the MCP packet, then a CRC16
        /// from offset 1 stored high byte first, unlike the MCP CRC. That is byte-stuffed from
        /// offset 1 back into mcp_buf. The returned length marks where the closing 192 goes, so
        /// com_Tx_len ends one past it.
        /// </summary>
        private static void Pack_to_NNCL(ref uint com_Tx_len)
        {
            ushort index = 0;
            ushort crc;

            System.Array.Clear(staf_buf, 0, staf_buf.Length);
            staf_buf[index++] = C0_BYTE;
            staf_buf[index++] = 0x01;
            staf_buf[index++] = 0x00;
            staf_buf[index++] = 0x00;
            staf_buf[index++] = 0x00;
            staf_buf[index++] = 0x00;
            staf_buf[index++] = 0x02;
            staf_buf[index++] = 0x00;
            staf_buf[index++] = 0x05;
            staf_buf[index++] = 0x01;
            staf_buf[index++] = (byte)(MCP_MAC >> 0);
            staf_buf[index++] = (byte)(MCP_MAC >> 8);
            staf_buf[index++] = (byte)(MCP_MAC >> 16);
            staf_buf[index++] = (byte)(MCP_MAC >> 24);

            System.Array.Copy(mcp_buf, 0, staf_buf, index, com_Tx_len);
            index = (ushort)(index + com_Tx_len);
            crc = CRC_class.CRC_Crc16(ref staf_buf, 1, (ushort)(index - 1));
            staf_buf[index++] = (byte)(crc >> 8);
            staf_buf[index++] = (byte)(crc >> 0);

            crc = ByteStaff_class.BYTE_STAFF_set(ref staf_buf, 1, ref mcp_buf, 1, index);
            com_Tx_len = crc;
            mcp_buf[0] = C0_BYTE;
            mcp_buf[com_Tx_len] = C0_BYTE;
            com_Tx_len++;
        }

        private static void Unpack_from_NNCL(ref uint com_Rx_len)
        {
            uint scan_Data_Size;

            // The unstuffed frame lands in staf_buf. What lies between the 14-byte prefix
            // Pack_to_NNCL writes and 3 trailing bytes is copied to offset 0 of mcp_buf: a size of
            // 60 keeps 43 bytes.
            scan_Data_Size = ByteStaff_class.BYTE_STAFF_check(ref mcp_buf, ref staf_buf, com_Rx_len);
            if (scan_Data_Size > 0x11)
            {
                com_Rx_len = scan_Data_Size - 14 - 3;
                System.Array.Copy(staf_buf, 14, mcp_buf, 0, com_Rx_len);
            }
            else 
            {
                // Sizes of 17 or less leave length 0, which answer_check rejects.
                com_Rx_len = 0;
            }
        }
    }

    /// <summary>
    /// Command codes sent at offset 14; answer_check expects the fixed code at offset 3 back as 17
    /// | 0x80 = 145.
    /// </summary>
    enum MCP_CODES: byte
    {
        MCP_WHOIS_CODE = 1,
        MCP_MEM_READ_CODE = 3,
        MCP_HELLO_CODE = 5,
        MCP_DATA_CODE = 6,
        MCP_ERROR_CODE = 7,
        MCP_WAKEUP_CODE = 8,
        MCP_FU_INIT_CODE = 9,
        MCP_FU_DATA_CODE = 10,
        MCP_FU_INTEGR_CODE = 11,
        MCP_FU_STATUS_CODE = 12,
        MCP_FU_APPLAY_CODE = 13,
        MCP_FU_RESERV = 14,
        MCP_FU_GET_WISUN_STATE_CODE = 15,
        MCP_FU_WISUN_PING_CODE = 16,
        MCP_OTK_PING_CODE = 17,
        MCP_OTK_PING_DATA = 18
    }
}
