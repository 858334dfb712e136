/*
 * Holds a six-part version number that is read from and printed as dotted text. Parsing splits on
 * dots or commas and fills the parts in order, and any missing or non-numeric part stays 0.
 * IsEqual compares only the first four parts.
 */
using System;

namespace CeUpgrDeviceCe308Spds
{
	/// <summary>
	/// Структура "SCSD Version"
	/// </summary>
	class Scsd
	{
		/// <summary>
		/// Версия 0
		/// </summary>
		public int V0 { get; set; }
		/// <summary>
		/// Версия 1
		/// </summary>
		public int V1 { get; set; }
		/// <summary>
		/// Версия 2
		/// </summary>
		public int V2 { get; set; }
		/// <summary>
		/// Версия 3
		/// </summary>
		public int V3 { get; set; }
		/// <summary>
		/// Версия 4
		/// </summary>
		public int V4 { get; set; }
		/// <summary>
		/// Версия 5
		/// </summary>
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
		/// Example: "1,2.x.4" gives V0=1, V1=2, V2=0, V3=4, V4=0 and V5=0. Parts beyond the sixth
		/// are ignored.
		/// </summary>
		public Scsd(string str) : this()
		{
			string[] splitted = str.Split(new[] { '.', ',' });

			if (splitted.Length > 0 && int.TryParse(splitted[0], out int val0))
			{
				V0 = val0;
			}

			if (splitted.Length > 1 && int.TryParse(splitted[1], out int val1))
			{
				V1 = val1;
			}

			if (splitted.Length > 2 && int.TryParse(splitted[2], out int val2))
			{
				V2 = val2;
			}

			if (splitted.Length > 3 && int.TryParse(splitted[3], out int val3))
			{
				V3 = val3;
			}

			if (splitted.Length > 4 && int.TryParse(splitted[4], out int val4))
			{
				V4 = val4;
			}

			if (splitted.Length > 5 && int.TryParse(splitted[5], out int val5))
			{
				V5 = val5;
			}
		}

		public override string ToString()
		{
			// All six parts are always printed, so parsing this output gives back the same values.
			return $"{V0}.{V1}.{V2}.{V3}.{V4}.{V5}";
		}

		public bool IsEqual (Scsd obj)
		{
			// V4 and V5 are not compared, so 1.2.3.4.5.6 matches 1.2.3.4.0.0. A null argument
			// throws.
			return V0 == obj.V0 && V1 == obj.V1 && V2 == obj.V2 && V3 == obj.V3;
		}
	}
}
