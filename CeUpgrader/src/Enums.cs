namespace CeUpgrader
{
	/// <summary>
	/// Шаги обновления устройства; порядок значений важен: шаги сравниваются через &lt; и &gt;
	/// </summary>
	public enum ActionsEnum
	{
		Startup,
		AskVersion,
		Init,
		SendMainBlocks,
		CheckMissedBlocks,
		Apply,
		CheckUpdate
	}

	/// <summary>
	/// Состояние шага; Done стоит выше Error
	/// </summary>
	public enum ActionStateEnum
	{
		NoInfo,
		InProgress,
		Error,
		Done
	}

	/// <summary>
	/// Итоговое состояние устройства
	/// </summary>
	public enum ErrorsStateEnum
	{
		None,
		InProgress,
		EqualVersion,
		IncompatibleVersion,
		Updated,
		TriesLimit,
		AskVersionOnly,
		NotApply,
		Timeout,
		BadConnection,
		DeviceError,
		Cancelled
	}
}
