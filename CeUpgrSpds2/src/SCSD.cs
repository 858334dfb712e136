/*
 * Holds six integer parts, V0 to V5, that can be parsed from and printed as dot-separated text.
 * The string constructor starts from all zeros and fills each position whose text parses, so
 * missing or non-numeric parts stay zero. IsEqual compares only the first four parts.
 */
using System;

namespace CeUpgrSpds2
{
    /// <summary>
    /// спод потому что я еще не знаю как переводится спод
    /// </summary>
    class Scsd
    {
        public int V0 { get; set; }
        public int V1 { get; set; }
        public int V2 { get; set; }
        public int V3 { get; set; }
        public int V4 { get; set; }
        public int V5 { get; set; }
        public Scsd()
        {
            V0 = 0;
            V1 = 0;
            V2 = 0;
            V3 = 0;
            V4 = 0;
            V5 = 0;
        }
        public Scsd(int v0, int v1, int v2, int v3, int v4, int v5)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
            V4 = v4;
            V5 = v5;
        }

        /// <summary>
        /// из вида N.N.N.N.N.N
        /// </summary>
        /// <param name="str"></param>
        public Scsd(string str) : this()
        {
            // Both '.' and ',' separate parts, so "1,2.3" reads as 1.2.3.0.0.0. Parts past the
            // sixth are ignored.
            var parts = str.Split(new char[] { '.', ',' });
            if (parts.Length > 0)
            {
                // A part that fails to parse, such as "a" or an empty string, leaves that position
                // at zero without raising an error.
                if (int.TryParse(parts[0], out int val))
                {
                    V0 = val;
                }
            }
            if (parts.Length > 1)
            {
                if (int.TryParse(parts[1], out int val1))
                {
                    V1 = val1;
                }
            }
            if (parts.Length > 2)
            {
                if (int.TryParse(parts[2], out int val2))
                {
                    V2 = val2;
                }
            }
            if (parts.Length > 3)
            {
                if (int.TryParse(parts[3], out int val))
                {
                    V3 = val;
                }
            }
            if (parts.Length > 4)
            {
                if (int.TryParse(parts[4], out int val))
                {
                    V4 = val;
                }
            }
            if (parts.Length > 5)
            {
                if (int.TryParse(parts[5], out int val))
                {
                    V5 = val;
                }
            }
        }
        public bool IsEqual(Scsd obj)
        {
            // V4 and V5 are not compared, so 1.2.3.4.5.6 equals 1.2.3.4.0.0. A null argument
            // throws.
            if (V0 == obj.V0 && V1 == obj.V1 && V2 == obj.V2 && V3 == obj.V3) return true;
            else return false;
        }
        public override string ToString()
        {
            // Always prints all six parts, so text "1.2" comes back as "1.2.0.0.0.0".
            return string.Format("{0}.{1}.{2}.{3}.{4}.{5}", V0, V1, V2, V3, V4, V5);
        }
    }
}
