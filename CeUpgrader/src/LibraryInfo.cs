/*
 * Describes one library: its loaded Type plus its name, description and display name.
 */
using System;

namespace CeUpgrader
{
	public class LibraryInfo
	{
		public Type LibType { get; set; }
		public string LibName { get; set; }
		public string LibDescription { get; set; }
		public string LibHumanName { get; set; }
	}
}
