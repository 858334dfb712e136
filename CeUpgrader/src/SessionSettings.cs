/*
 * Extends SessionSettingsDTO with the Guid that identifies a session.
 */
using System;
using CeUpgrader.Models;
using CeUpgraderCommon;

namespace CeUpgrader
{
	public class SessionSettings : SessionSettingsDTO
	{
		/// <summary>
		/// Ид сессии
		/// </summary>
		public Guid SessionGuid { get; set; }
	}
}
