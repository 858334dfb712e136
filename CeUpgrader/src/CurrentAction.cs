namespace CeUpgrader
{
	/// <summary>
	/// Pair of the last step a device reached and how it ended; Device uses it to skip steps
	/// already done when a session resumes.
	/// </summary>
	public class CurrentAction
	{
		/// <summary>
		/// Последнее действие
		/// </summary>
		public ActionsEnum Action { get; set; }

		/// <summary>
		/// Статус последнего действия
		/// </summary>
		public ActionStateEnum State { get; set; }
	}
}
