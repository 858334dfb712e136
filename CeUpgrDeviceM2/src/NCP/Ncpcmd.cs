/*
 * Builds and reads frames of a command protocol used to upgrade device firmware. ncpCmd.Pack
 * frames a command object as a start byte 6, a 4-byte address, a flag byte, the command code, the
 * object's Data payload and a 2-byte CRC. Parse reads a received frame, chooses an NCPcmd_base
 * subclass by code when the request bit is set, and passes it the frame to decode. Request classes
 * build Data in their constructors, while reply decoders read fields from the frame. NCPFuData
 * cuts numbered blocks from a HexFile image by walking its address and length regions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CeUpgraderCommon;
using static CeUpgrDeviceM2.NCP.NCPSetMode;

namespace CeUpgrDeviceM2.NCP
{
    /// <summary>
    /// Product identity compared field by field; each value is -1 until set, as NCPSetMac.unPack
    /// does from frame bytes 8-11.
    /// </summary>
    public class DevicesVersions
    {
        public int Id = -1;
        public int Version = -1;
        public int Variant = -1;
        public int Hard = -1;

        public bool Equals(DevicesVersions other) => (Id == other.Id && Version == other.Version && Variant == other.Variant && Hard == other.Hard);
        public override string ToString() => (String.Format("Product ID {0} Version {1} Variant {2} Hard {3}", Id, Version, Variant, Hard));
    }

    /// <summary>
    /// Error codes numbered from 0 in declaration order; NCPError casts a reply byte to this type,
    /// so an unlisted value stays a bare number.
    /// </summary>
    public enum NcpErrors
    {
        /// <summary>
        /// Окончание работы без ошибки (было OK) 
        /// </summary>
        ErrorOk = 0,
        /// <summary>
        /// Общая ошибка (было FAIL или NORESULT)
        /// </summary>
        Err_general,
        /// <summary>
        /// Ошибка параметра (было BADPARAM)
        /// </summary>
        Err_params,
        /// <summary>
        /// (было UNSUPPORTED)
        /// </summary>
        Err_unsupported,
        /// <summary>
        /// Ошибка записи во внутреннюю флэш
        /// </summary>
        Err_Write,
        /// <summary>
        /// Запрошенный объём памяти не выделен (было NOMEMORY)
        /// </summary>
        Err_OutOfMemory,
        /// <summary>
        /// Неверный адрес
        /// </summary>
        Err_WrongAddres,
        /// <summary>
        /// Неверные данные
        /// </summary>
        Err_WrongData,
        /// <summary>
        /// Ошибка контрольной суммы
        /// </summary>
        Err_HashSum,
        /// <summary>
        /// Предотвращение даунгрейда при перепрошивке
        /// </summary>
        Err_EqualVersion
    }

    /// <summary>
    /// Command codes written as the byte after the flag byte of a frame; Parse casts that byte back
    /// to this type.
    /// </summary>
    public enum Ncpcmd
    {
        Whois = 0x1,
        Data = 0x6,
        Error = 0x7, //07
        Wakeup = 0x8,
        FuInit = 0x9,	/* FU - Firmware Upgrade */
        FuData = 0x0a,
        FuInteqr = 0x0b,
        FuStatus = 0x0c,
        FuApply = 0x0d,
        SetMac = 0xCA,
        SetMode = 0xCD,
        DeffApply = 0xD5,
    }

    /// <summary>
    /// One frame's contents; Parse fills all four fields from received bytes, while Pack needs only
    /// RAddr and Cmd.
    /// </summary>
    class ncpCmd
    {
        public UInt32 RAddr;
        public bool req;
        public NCPcmd_base Cmd;
        public byte[] RawData;

        public void Parse(byte[] buff)
        {
            // Byte 0 is skipped; Pack writes 6 there.
            int offset = 1;
            RAddr = Utils.unPack32u(buff, offset);
            offset += 4;
            // Only the top bit of the flag byte marks a request; Pack always writes this byte as
            // 0.
            req = (buff[offset++] & 0x80) != 0;
            Ncpcmd command = (Ncpcmd)buff[offset++];
            // A command object is created only for request frames with a listed code; otherwise
            // Cmd keeps whatever it held before, which is null on a new instance.
            if (req)
            {
                switch (command)
                {
                    case Ncpcmd.Whois:
                        Cmd = new NcpWhois();
                        break;
                    case Ncpcmd.Error:
                        Cmd = new NCPError();
                        break;
                    case Ncpcmd.FuData:
                        Cmd = new NCPFuData();
                        Cmd.unPack(buff, 0, buff.Length);
                        break;
                    case Ncpcmd.FuApply:
                        Cmd = new NCPFuApply();
                        break;
                    case Ncpcmd.FuInit:
                        Cmd = new NCPInit();
                        break;
                    case Ncpcmd.FuStatus:
                        Cmd = new NCPStatus();
                        break;
                    case Ncpcmd.FuInteqr:
                        Cmd = new NCPFuIntegr();
                        break;
                }
            }
            // A payload exists only when bytes remain between the code and the 2 CRC bytes; e.g. a
            // 12-byte frame gives a 3-byte payload at offsets 7-9. The whole frame is passed on,
            // and several decoders read fixed frame positions instead of the given offset.
            if (offset < (buff.Length - 2))
            {
                Cmd.unPack(buff, offset, (buff.Length - 2 - offset));
                RawData = new byte[buff.Length - 2 - offset];
                for (int i = 0; i < RawData.Length; i++)
                {
                    RawData[i] = buff[offset];
                    offset++;
                }
            }
        }

        /// <summary>
        /// Serialises RAddr and Cmd into a frame. Whois frames carry no payload even though
        /// NcpWhois sets Data, and commands whose Data is null or empty send just the header and
        /// CRC.
        /// </summary>
        public byte[] Pack()
        {
            ArrayList cont = new ArrayList();
            cont.Add((byte)6);
            Utils.pack(cont, RAddr);
            cont.Add((byte)0);
            cont.Add((byte)Cmd.cmd);
            if (Cmd.cmd != Ncpcmd.Whois && Cmd.Data != null && Cmd.Data.Length > 0)
                cont.AddRange(Cmd.Data);
            // Two zero bytes hold the CRC's place, and getCRC runs over the whole packet including
            // them before they are overwritten.
            cont.Add((byte)0);
            cont.Add((byte)0);

            byte[] packet = (byte[])cont.ToArray(typeof(byte));
            UInt16 crc = getCRC(packet);
            // The CRC goes high byte first, unlike the little-endian address.
            packet[packet.Length - 1] = (byte)(crc & 0xFF);
            packet[packet.Length - 2] = (byte)((crc >> 8) & 0xFF);
            return packet;
        }

        /// <summary>
        /// Bitwise CRC-16 with polynomial 0x8005 and initial value 0; message bits enter from the
        /// most significant bit of each byte.
        /// </summary>
        public UInt16 getCRC(byte[] buff) // word crc, byte data
        {
            UInt16 crc = 0;
            for (int i = 0; i < buff.Length; i++)
            {
                byte b = buff[i];
                for (int j = 0; j < 8; j++)
                {
                    // Each step shifts the register left, moves the next message bit into bit 0,
                    // and XORs in the polynomial when the bit shifted out was 1, so the last 16
                    // bits fed in (Pack's two zero bytes) flush the message through.
                    if ((crc & 0x8000) != 0)
                    {
                        crc <<= 1;
                        if ((b & 0x80) != 0)
                            crc |= 1;
                        crc ^= 0x8005;
                    }
                    else
                    {
                        crc <<= 1;
                        if ((b & 0x80) != 0)
                            crc |= 1;
                    }
                    b <<= 1;
                }
            }
            return crc;
        }
    }

    /// <summary>
    /// Base for the command objects: cmd is the code ncpCmd.Pack writes and Data the payload it
    /// appends. The default unPack keeps the whole received frame, ignoring offset and size.
    /// </summary>
    class NCPcmd_base
    {
        public Ncpcmd cmd;
        protected byte[] dataBytes;

        public virtual void Pack(ArrayList buff)
        {

        }

        public virtual void unPack(byte[] buff, int offset, int size)
        {
            dataBytes = buff;
        }

        public byte[] Data { get => dataBytes; set => dataBytes = value; }
    }

    /// <summary>
    /// One firmware data block cut from a HexFile image; the image constructor builds the whole
    /// payload up front.
    /// </summary>
    class NCPFuData : NCPcmd_base
    {
        private UInt32 _blockNum;
        private UInt32 _blockAddress;
        /// <summary>
        /// Only shown by ToString; the image constructor replaces it with the image's block size
        /// once a block is cut.
        /// </summary>
        private UInt32 _blockSize = 163;
        private byte[] _blockData;
        private readonly byte[] StartAddress = new byte[4] { 0x00, 0x04, 0x01, 0x00 };
        private HexFile _hexFile;
        private readonly ILogger _logger;

        public NCPFuData()
        {
            cmd = Ncpcmd.FuData;
        }

        /// <summary>
        /// Payload layout: block number (4 bytes), the address of the block's data (its region's
        /// address plus its offset there, 4 bytes), then the block data. If the block cannot be cut
        /// from the image, dataBytes stays null.
        /// </summary>
        public NCPFuData(uint blockNum, HexFile hexFile, ILogger logger)
        {
            _logger = logger;
            cmd = Ncpcmd.FuData;
            _blockNum = blockNum;
            _hexFile = hexFile;
            _blockData = getDataFromHexFile();
            // With no block, Data stays null and ncpCmd.Pack sends the frame without payload.
            if (_blockData == null) return;
            _blockSize = hexFile.PartMaxSize;
            var packet = new List<byte>();
            packet.AddRange(BitConverter.GetBytes(blockNum));
            packet.AddRange(BitConverter.GetBytes(_blockAddress));
            packet.AddRange(_blockData);
            dataBytes = packet.ToArray();
        }

        /// <summary>
        /// Maps a block number to a region of the payload and a slice inside it, returning the
        /// bytes and setting _blockAddress, or null if any read runs past the image. The payload is
        /// a chain of regions, each an 8-byte header (start address, length) followed by that many
        /// data bytes.
        /// </summary>
        private byte[] getDataFromHexFile()
        {
            try
            {
                UInt32 passedBlocksSizeInFile = 0;
                UInt32 currentBlockSizeInFile = _hexFile.BlockLength;
                UInt32 blockNumWithRemainder = _blockNum;
                UInt32 currentStartAddressInFile = _hexFile.StartAddress;
                // sliceOffsetInFile is where the current region's data starts in HexBytes, and
                // regionOffsetInFile counts header bytes passed, 8 per region; both start just
                // past the first header.
                UInt32 sliceOffsetInFile = 8;
                byte regionOffsetInFile = 8;
                // Each region uses ceil(length / PartMaxSize) block numbers; while the number lies
                // beyond the current region, that count is subtracted and the next header is read,
                // found after all earlier data plus their headers. E.g. block size 256 and a
                // 600-byte first region: block 3 gives 768 >= 600, so 3 is subtracted and it
                // becomes block 0 of region 2, whose header sits at 600 + 8.
                while ((_hexFile.PartMaxSize * blockNumWithRemainder) >= currentBlockSizeInFile)
                {
                    _logger.Debug("MIRACLE");
                    passedBlocksSizeInFile += currentBlockSizeInFile;
                    blockNumWithRemainder = blockNumWithRemainder - (currentBlockSizeInFile + _hexFile.PartMaxSize - 1) / _hexFile.PartMaxSize;
                    try
                    {
                        // A slice past the payload throws here, so a block number beyond the image
                        // yields null.
                        currentBlockSizeInFile = BitConverter.ToUInt32(_hexFile.HexBytes.Span.Slice((int)(passedBlocksSizeInFile + regionOffsetInFile + 4), 4));
                        currentStartAddressInFile = BitConverter.ToUInt32(_hexFile.HexBytes.Span.Slice((int)(passedBlocksSizeInFile + regionOffsetInFile), 4));
                        regionOffsetInFile += 8;
                        sliceOffsetInFile = passedBlocksSizeInFile + regionOffsetInFile;
                    }
                    catch
                    {
                        return null;
                    }
                    // A zero address or length ends the walk; the values just read are still used
                    // below.
                    if (currentStartAddressInFile == 0 || currentBlockSizeInFile == 0) break;
                }
                ushort partSize = _hexFile.PartMaxSize;
                UInt32 startAddress = currentStartAddressInFile + (_hexFile.PartMaxSize * blockNumWithRemainder);
                sliceOffsetInFile += _hexFile.PartMaxSize * blockNumWithRemainder;
                UInt32 remainingSize = currentBlockSizeInFile - _hexFile.PartMaxSize * blockNumWithRemainder;
                // Counts are unsigned, so when fewer than PartMaxSize bytes remain the difference
                // wraps and this test fails. It selects only blocks with between one and two block
                // sizes left, and such a block takes half of that remainder, rounded down.
                if (remainingSize - _hexFile.PartMaxSize > 0 && remainingSize - _hexFile.PartMaxSize < _hexFile.PartMaxSize)
                {
                    partSize = (ushort)(remainingSize / 2);
                }
                // The final short block takes the other half, starting where that half-block
                // ended. E.g. block size 256 and a 600-byte region: block 1 has 344 left and takes
                // 172 bytes from offset 256; block 2 has 88 left, so remainingSize becomes 344 and
                // it takes 172 bytes from region offset 428.
                if (remainingSize > 0 && remainingSize < _hexFile.PartMaxSize)
                {
                    remainingSize = currentBlockSizeInFile - ((blockNumWithRemainder - 1) * _hexFile.PartMaxSize);
                    startAddress = ((startAddress + remainingSize / 2) - _hexFile.PartMaxSize);
                    sliceOffsetInFile = ((sliceOffsetInFile + remainingSize / 2) - _hexFile.PartMaxSize);
                    partSize = (ushort)(remainingSize - (remainingSize / 2));
                }
                var data = new byte[partSize];
                for (int i = 0; i < partSize; i++)
                    data[i] = _hexFile.HexBytes.Span[i + (int)sliceOffsetInFile];
                // _blockAddress changes only on success; the constructor sends it after the block
                // number.
                _blockAddress = startAddress;
                return data;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Received bytes are ignored; an NCPFuData created by Parse keeps null Data and a zero
        /// block number and address.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {

        }

        /// <summary>
        /// Writes a 2, then each payload byte, into the list; dataBytes must already be set.
        /// </summary>
        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBytes)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }

        public override String ToString()
        {
            string retVal = "";
            retVal += String.Format("BlockSize: {0}\n", _blockSize);
            retVal += String.Format("BlockNum: {0}\n", _blockNum);
            retVal += String.Format("BlockAddress: {0}\n", _blockAddress);
            if (_blockData != null) retVal += String.Format("BlockData: {0}\n", Utils.ByteArrayToString(_blockData));
            return retVal;
        }
    }

    class NCPError : NCPcmd_base
    {
        public NcpErrors Error;
        public byte[] ErrorData;

        public NCPError()
        {
            cmd = Ncpcmd.Error;
        }

        /// <summary>
        /// Reads the code from frame byte 7, the first payload byte after the 7-byte header,
        /// whatever offset is passed. ErrorData is a copy of the whole frame, CRC included, which
        /// ToString appends as hex.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {
            dataBytes = buff;
            Error = (NcpErrors)buff[7];
            ErrorData = new byte[buff.Length];
            buff.CopyTo(ErrorData, 0);
        }

        public override String ToString()
        {
            string retVal = "";
            retVal += String.Format("{0}", Error);
            retVal += Utils.ByteArrayToString(ErrorData);

            return retVal;
        }
    }

    /// <summary>
    /// FuInit request carrying the image's CRC-32, size, product bytes and block size.
    /// </summary>
    class NCPInit : NCPcmd_base
    {
        public byte ProdId = 0xFF;
        public byte ProdVer = 0xFF;
        public byte ProdVar = 0xFF;
        public byte ProdHard = 0xFF;
        public UInt32 Crc32;
        public UInt32 Size;
        public byte ProdFmt;
        public UInt16 MaxByteSize;
        public UInt16 PartMaxSize;
        public UInt32 PartsMisses;
        private byte[] dataBuf;

        public NCPInit()
        {
            cmd = Ncpcmd.FuInit;
        }

        public NCPInit(HexFile hexFile, bool isClear = false)
        {
            cmd = Ncpcmd.FuInit;
            Crc32 = hexFile.Crc32;
            Size = hexFile.Size;
            // With isClear the product bytes keep their 0xFF defaults instead of the image's
            // values.
            if (!isClear)
            {
                ProdId = hexFile.ProdId;
                ProdVer = hexFile.ProdVer;
                ProdVar = hexFile.ProdVar;
                ProdHard = hexFile.ProdHard;
            }
            ProdFmt = hexFile.ProdFmt;
            MaxByteSize = hexFile.PartMaxSize;
            // Payload, little-endian: CRC-32 (4 bytes), size (4), product id, version, variant,
            // hardware and format (1 each), block size (2), 15 bytes in all.
            ArrayList packet = new ArrayList();
            Utils.pack(packet, Crc32);
            Utils.pack(packet, Size);
            Utils.pack(packet, ProdId);
            Utils.pack(packet, ProdVer);
            Utils.pack(packet, ProdVar);
            Utils.pack(packet, ProdHard);
            Utils.pack(packet, ProdFmt);
            Utils.pack(packet, MaxByteSize);
            dataBytes = new byte[packet.Count];
            packet.CopyTo(dataBytes);
        }

        /// <summary>
        /// Keeps the received frame in dataBuf, which this class's Pack writes out; Data keeps any
        /// payload built by the constructor.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {
            dataBuf = buff;
        }

        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBuf)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }
    }

    class NCPStatus : NCPcmd_base
    {
        public UInt32 DataReceived;
        public UInt32 DataTotal;
        public UInt32 Integr;
        public byte ProdId = 0;
        public byte ProdVersion = 0;
        public byte ProdVariant = 0;
        public byte ProdHard = 0;
        public byte ProdFmt;
        public byte HashFull = 0;
        public UInt16 ProdBlockMaxSize;
        public UInt32 ProdLastBlock;

        public NCPStatus()
        {
            cmd = Ncpcmd.FuStatus;
        }

        /// <summary>
        /// Decodes a status reply from fixed frame bytes 7 to 30, ignoring offset and size:
        /// received and total counts and the integrity value (4 bytes each, little-endian), five
        /// product bytes, HashFull, block size (2) and last block (4). On a shorter frame the
        /// overrunning read throws and the exception is discarded, so that field and all after it
        /// keep their earlier values.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {
            try
            {
                dataBytes = buff;
                offset = 7;
                DataReceived = Utils.unPack32u(buff, offset);
                offset += 4;
                DataTotal = Utils.unPack32u(buff, offset);
                offset += 4;
                Integr = Utils.unPack32u(buff, offset);
                offset += 4;
                ProdId = buff[offset++];
                ProdVersion = buff[offset++];
                ProdVariant = buff[offset++];
                ProdHard = buff[offset++];
                ProdFmt = buff[offset++];
                HashFull = buff[offset++];
                ProdBlockMaxSize = Utils.unPack16u(buff, offset);
                offset += 2;
                ProdLastBlock = Utils.unPack32u(buff, offset);
                offset += 4;
            }
            catch (Exception)
            {

            }
        }

        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBytes)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }

        public override String ToString()
        {
            string retVal = "";
            retVal += String.Format("DataReceived: {0}\n", DataReceived);
            retVal += String.Format("DataTotal: {0}\n", DataTotal);
            retVal += String.Format("Integr: {0}\n", Integr);
            retVal += String.Format("ProdId: {0}\n", ProdId);
            retVal += String.Format("ProdVersion: {0}\n", ProdVersion);
            retVal += String.Format("ProdVariant: {0}\n", ProdVariant);
            retVal += String.Format("ProdHard: {0}\n", ProdHard);
            retVal += String.Format("ProdFmt: {0}\n", ProdFmt);
            retVal += String.Format("HashFull: {0}\n", HashFull);
            retVal += String.Format("ProdMaxBlock: {0}\n", ProdBlockMaxSize);
            retVal += String.Format("ProdLastBlock: {0}\n", ProdLastBlock);

            return retVal;
        }
    }

    class NCPFuIntegr : NCPcmd_base
    {
        public UInt32 AnsMissedBlocksCount;
        public int[] MissedBlocks;
        private UInt32 _ReqCnt;
        private UInt32 _ReqNumber;

        /// <summary>
        /// Integrity query: the payload is reqCnt then reqNumber, each 4 bytes little-endian.
        /// </summary>
        public NCPFuIntegr(UInt32 reqCnt, UInt32 reqNumber)
        {
            cmd = Ncpcmd.FuInteqr;
            _ReqCnt = reqCnt;
            _ReqNumber = reqNumber;
            ArrayList packet = new ArrayList();
            Utils.pack(packet, _ReqCnt);
            Utils.pack(packet, _ReqNumber);
            dataBytes = (byte[])packet.ToArray(typeof(byte));
        }

        public NCPFuIntegr()
        {
            cmd = Ncpcmd.FuInteqr;
        }

        /// <summary>
        /// The reply starts at frame byte 7 with a 4-byte count, followed by 4-byte block numbers.
        /// The array gets (length - 11) / 4 entries, and the division drops the 2 CRC bytes; e.g. a
        /// 21-byte frame holds 2 numbers, at bytes 11 and 15. AnsMissedBlocksCount and the array
        /// length are taken independently.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {
            dataBytes = buff;
            offset = 7;
            AnsMissedBlocksCount = Utils.unPack32u(buff, offset);
            offset += 4;
            MissedBlocks = new int[(buff.Length - 11) / 4];
            for (int i = 0; i < (buff.Length - 11) / 4; i++)
            {
                if (offset + 4 > buff.Length) break;
                MissedBlocks[i] = (int)Utils.unPack32u(buff, offset);
                offset += 4;
            }

        }

        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBytes)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }

        public override String ToString()
        {
            string retVal = "";
            retVal += String.Format("Кол-во пропущенных блоков: {0} \n", AnsMissedBlocksCount);
            if (MissedBlocks != null)
                foreach (var block in MissedBlocks)
                {
                    retVal += String.Format("Блок: {0} \n", block);
                }
            return retVal;
        }
    }

    /// <summary>
    /// Deferred apply under its own command code; the payload is only the delay, unlike
    /// NCPLanritixDeffApply, which wraps it as a SetMode command.
    /// </summary>
    class NCPDeffApply : NCPcmd_base
    {
        private int DeferredTime;
        readonly UInt32 PARAMETERS_SIZE = 12;
        readonly UInt32 M2_MODE_DELAPPLY = 8;

        public NCPDeffApply(int defTime)       // Applying patching
        {
            cmd = Ncpcmd.DeffApply;
            DeferredTime = defTime;
            ArrayList packet = new ArrayList();
            // The delay is sent in seconds as a 32-bit value.
            Utils.pack(packet, defTime);
            dataBytes = (byte[])packet.ToArray(typeof(byte));
        }

        public override String ToString()
        {
            return "Команда на отложенную перепрошивку (" + Convert.ToString(DeferredTime) + " с.) отправлена";
        }
    }

    class NCPLanritixDeffApply : NCPcmd_base
    {
        private int DeferredTime;
        readonly UInt32 PARAMETERS_SIZE = 12;
        readonly UInt32 M2_MODE_DELAPPLY = 8;

        public NCPLanritixDeffApply(int defTime)     // Applying patching
        {
            cmd = Ncpcmd.SetMode;
            DeferredTime = defTime;
            ArrayList packet = new ArrayList();
            // The payload is three little-endian 32-bit values, 12, 8 and the delay, the same
            // layout NCPSetMode builds for a mode value of 8.
            Utils.pack(packet, PARAMETERS_SIZE);
            Utils.pack(packet, M2_MODE_DELAPPLY);
            Utils.pack(packet, defTime);
            dataBytes = (byte[])packet.ToArray(typeof(byte));
        }

        public override String ToString()
        {
            return "Команда на отложенную перепрошивку (" + Convert.ToString(DeferredTime) + " с.) отправлена";
        }
    }

    class NcpWhois : NCPcmd_base
    {
        private byte[] dataBuf;
        public List<CeUpgraderCommon.DeviceVersion> Versions { get; } = new List<CeUpgraderCommon.DeviceVersion>();

        public NcpWhois()
        {
            cmd = Ncpcmd.Whois;
            // Data holds the command byte, but ncpCmd.Pack sends Whois with no payload.
            dataBytes = new byte[] { (byte)cmd };
        }

        /// <summary>
        /// Builds one DeviceVersion from each whole 4-byte group of the payload, as four decimal
        /// strings from bytes offset+1 to offset+4. With Parse's offset 7, the first group is bytes
        /// 8-11, the same bytes NCPSetMac reads id, version, variant and hardware from. Versions
        /// keeps growing on repeat calls.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {
            dataBuf = buff;
            for (int x = 0; x < size / 4; x++)
            {
                Versions.Add(new CeUpgraderCommon.DeviceVersion(buff[offset + 1].ToString(), buff[offset + 2].ToString(), buff[offset + 3].ToString(), buff[offset + 4].ToString()));
                offset += 4;
            }
        }

        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBuf)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }
        public override string ToString()
        {
            return string.Join(" ", Versions);
        }
    }

    class NCPSetMode : NCPcmd_base
    {
        public enum Mode : byte
        {
            TASK_MODE_NORMAL = 0,
            TASK_MODE_NCP = 1,
            TASK_MODE_RESTART = 3,
            TASK_MODE_BTLENTRY = 9,
            TASK_MODE_TRASPARENT = 10,
        };

        private Mode _mode;
        private int _delay;

        /// <summary>
        /// The payload is three little-endian Int32 values: 12 (the payload's own length, 3 * 4),
        /// the mode and the delay, 20 by default.
        /// </summary>
        public NCPSetMode(Mode mode, int delay = 20)
        {
            cmd = Ncpcmd.SetMode;
            ArrayList packet = new ArrayList();
            int size = 3 * 4;
            _mode = mode;
            _delay = delay;
            Utils.pack(packet, size);
            Utils.pack(packet, (int)_mode); // NCPSetMode data
            Utils.pack(packet, _delay);
            dataBytes = (byte[])packet.ToArray(typeof(byte));
        }

        public override void unPack(byte[] buff, int offset, int size)
        {
        }

        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBytes)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }

        public override String ToString()
        {
            return "Set mode cmd";
        }
    }

    class NCPSetMac : NCPcmd_base
    {
        private byte[] dataBuf;
        public DevicesVersions Verion;
        public UInt64 newMac;

        /// <summary>
        /// The payload is the 64-bit value in all 8 bytes, least significant first.
        /// </summary>
        public NCPSetMac(UInt64 _newMac)
        {
            cmd = Ncpcmd.SetMac;
            newMac = _newMac;
            ArrayList packet = new ArrayList();
            Utils.pack(packet, newMac);
            dataBytes = (byte[])packet.ToArray(typeof(byte));
        }

        /// <summary>
        /// Reads id, version, variant and hardware from frame bytes 8-11, ignoring offset and size;
        /// a frame shorter than 12 bytes throws.
        /// </summary>
        public override void unPack(byte[] buff, int offset, int size)
        {
            dataBuf = buff;
            Verion = new DevicesVersions();
            Verion.Hard = dataBuf[11];
            Verion.Variant = dataBuf[10];
            Verion.Version = dataBuf[9];
            Verion.Id = dataBuf[8];
        }

        public override void Pack(ArrayList buff)
        {
            buff.Add((byte)(0x2));
            foreach (var b in dataBytes)
            {
                buff.Add((byte)(b & 0xFF));
            }
        }

        public override String ToString()
        {
            return "New Mac CMD";
        }
    }

    class NCPFuApply : NCPcmd_base
    {
        /// <summary>
        /// No payload: Data stays null, so ncpCmd.Pack sends only the header and CRC.
        /// </summary>
        public NCPFuApply()
        {
            cmd = Ncpcmd.FuApply;
        }

        public override void unPack(byte[] buff, int offset, int size) { }
        public override String ToString()
        {
            return "Команда на перепрошивку отправлена";
        }
    }

    class NCPCollectingData : NCPcmd_base
    {
        public NCPCollectingData() { }
    }
}
