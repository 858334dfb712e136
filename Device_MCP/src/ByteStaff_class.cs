/*
 * Escapes and unescapes bytes: set replaces each 192 with the pair 219,220 and each 219 with
 * 219,221, and check turns those pairs back into single bytes. Both return the resulting length,
 * one longer per escaped byte for set and one shorter per pair for check.
 */
namespace Device_MCP
{
    public class ByteStaff_class
    {
        public static uint BYTE_STAFF_check(ref byte[] buff_in, ref byte[] buff_out, uint len)
        {
            // dlen drops by one per pair folded into one byte, and dinsert is how far the output
            // index lags the input index.
            uint dlen = len;
            uint i = 0;
            uint dinsert = 0;
            byte is_byte = 0;

            for (i = 0; i < len; i++)
            {

                is_byte = 0;

                if ((buff_in[i] == 219) && (buff_in[i + 1] == 220))
                {
                    buff_out[i - dinsert] = 192;
                    is_byte = 1;
                }

                if ((buff_in[i] == 219) && (buff_in[i + 1] == 221))
                {
                    buff_out[i - dinsert] = 219;
                    is_byte = 1;
                }

                if (is_byte == 1)
                {
                    --dlen;
                    ++dinsert;
                    // This skips the pair's second byte, so input 219,220,5 gives output 192,5 and
                    // a return value of 2.
                    ++i;
                }
                else
                    buff_out[i - dinsert] = buff_in[i];
            }

            return dlen;
        }

        public static ushort BYTE_STAFF_set(ref byte[] buff_in, byte in_shift, ref byte[] buff_out, byte out_shift, ushort len)
        {
            ushort dlen = len;
            ushort i = 0;
            ushort dinsert = 0;
            byte is_byte = 0;

            for (i = 0; i < len; i++)
            {

                is_byte = 0;

                if (buff_in[i + in_shift] == 192)
                {
                    // The output index runs ahead of the input index by dinsert, so buff_out needs
                    // len plus one byte per escaped byte after out_shift.
                    buff_out[i + dinsert + out_shift] = 219;
                    ++dinsert;
                    buff_out[i + dinsert + out_shift] = 220;
                    is_byte = 1;
                }

                if (buff_in[i + in_shift] == 219)
                {
                    buff_out[i + dinsert + out_shift] = 219;
                    ++dinsert;
                    buff_out[i + dinsert + out_shift] = 221;
                    is_byte = 1;
                }

                if (is_byte == 0)
                    buff_out[i + dinsert + out_shift] = buff_in[i + in_shift];
                else
                    ++dlen;
            }

            return dlen;
        }
    }
}
