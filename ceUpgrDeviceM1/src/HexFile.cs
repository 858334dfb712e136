using System;
using System.Collections.Generic;
using System.Linq;

namespace ceUpgrDeviceM1
{
    /// <summary>
    /// Образ прошивки в виде текста Intel HEX в 64 КБ адресном пространстве: блок векторов
    /// прерываний 0xFF90-0xFFFF и остальной образ одним массивом.
    /// </summary>
    public class HexFile
    {
        private const int VectorsStart = 0xFF90;
        private const int VectorsEnd = 0xFFFF;
        private const int RecordSize = 256;

        /// <summary>
        /// Байты образа по адресам.
        /// </summary>
        private readonly SortedDictionary<int, byte> _data = new SortedDictionary<int, byte>();

        public HexFile(string text)
        {
            int baseAddress = 0;
            foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith(":")))
            {
                // :LLAAAATT<данные>CC
                var bytes = Convert.FromHexString(line.Substring(1));
                int address = bytes[1] << 8 | bytes[2];
                switch (bytes[3])
                {
                    case 0x00:
                        for (int i = 0; i < bytes[0]; i++)
                            _data[baseAddress + address + i] = bytes[4 + i];
                        break;
                    case 0x02:
                        baseAddress = (bytes[4] << 8 | bytes[5]) << 4;
                        break;
                    case 0x04:
                        baseAddress = (bytes[4] << 8 | bytes[5]) << 16;
                        break;
                }
            }
        }

        /// <summary>
        /// 112 байт векторов 0xFF90-0xFFFF; где в файле нет данных - 0xFF.
        /// </summary>
        public byte[] Vectors()
        {
            var vectors = new byte[VectorsEnd - VectorsStart + 1];
            for (int i = 0; i < vectors.Length; i++)
                vectors[i] = _data.TryGetValue(VectorsStart + i, out var b) ? b : (byte)0xFF;
            return vectors;
        }

        /// <summary>
        /// Остальной образ от его младшего адреса; пропуски и хвост до целой 256-байтной записи
        /// заполнены 0xFF.
        /// </summary>
        public byte[] FileToSend()
        {
            var image = _data.Where(d => d.Key < VectorsStart || d.Key > VectorsEnd).ToList();
            if (image.Count == 0)
                return new byte[0];
            int start = image[0].Key;
            int length = image[^1].Key - start + 1;
            var result = new byte[(length + RecordSize - 1) / RecordSize * RecordSize];
            Array.Fill(result, (byte)0xFF);
            foreach (var d in image)
                result[d.Key - start] = d.Value;
            return result;
        }
    }
}
