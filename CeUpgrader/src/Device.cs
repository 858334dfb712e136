/*
 * Wraps one device's update steps around an IDeviceLib. Each public step connects first, calls the
 * library, and records progress, timestamps, request counts and error state in the shared
 * DeviceState. CheckVersion, Init and Apply read DeviceState.CurrentAction and return true without
 * doing any work when that step or a later one is already recorded, so a caller can rerun the
 * sequence and resume. SendBlock, GetUploadStateReq and GetMissedBlocks have no such check. Every
 * library failure goes through ParseError, which sets the error state and marks the current action
 * as Error. ResetDeviceUpdateInfo clears the device and rewinds CurrentAction so the progress is
 * recorded afresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Models;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrader
{
	public class Device
	{
		private readonly ILogger _logger;

		internal IDeviceLib DeviceLib { get; }

		public DeviceState DeviceState { get; }
		/// <summary>
		///  Имя устройства
		/// </summary>
		public string Name => DeviceState.Name;

		/// <summary>
		/// The connection is assigned to DeviceLib.Channel here, so every later DeviceLib call from
		/// this instance goes through that provider.
		/// </summary>
		public Device(DeviceState deviceState, IConnectionLib connection, IDeviceLib deviceLib, ILogger logger)
		{
			DeviceState = deviceState;
			DeviceLib = deviceLib;
			this._logger = logger;
			//провайдер для подключения
			this.DeviceLib.Channel = connection;
		}
		

		/// <summary>
		/// Соединиться с устройством
		/// </summary>
		private async Task<Result<bool, Error>> ConnectToDevice(CancellationToken token)
		{
			// A failed connect is already recorded through ParseError here, so callers that check
			// the result only pass the error up without recording it again.
			var result = await DeviceLib.ConnectToDevice(DeviceState, token);
			if (result.IsFailure)
			{
				_logger.Info(Name + " Ошибка подключения к устройству");
				ParseError(result.Error);
				return result;
			}

			return result;
		}

		/// <summary>
		/// Запрос версии с устройства
		/// </summary>
		private async Task<Result<DeviceVersion, Error>> AskVersion(CancellationToken token)
		{
			// The request is counted and timestamped before connecting, so a failed connect still
			// shows in RequestsAll as well as in RequestsErrors.
			DeviceState.RequestsAll++;
			DeviceState.LastBlockDateTime = DateTime.Now;
			var result = await ConnectToDevice(token);
			if (result.IsFailure) return result.Error;

			var versionResult = await DeviceLib.RequestVersion(token);
			if (versionResult.IsFailure)
			{
				_logger.Error(Name + " Ошибка запроса версии");
				ParseError(versionResult.Error);
				return versionResult;
			}

			return versionResult;
		}

		/// <summary>
		/// Проверка совпадения версии, если есть - true, иначе ошибка
		/// </summary>
		public async Task<Result<bool, Error>> CheckVersion(bool isForceUpdate, DeviceVersion containerVersion, CancellationToken token)
		{
			// Enum values are compared by their underlying number. If the current action is
			// declared after AskVersion, or AskVersion is already Done, the version was read
			// earlier and the step is skipped with true.
			if (DeviceState.CurrentAction.Action > ActionsEnum.AskVersion
			    || (DeviceState.CurrentAction.Action == ActionsEnum.AskVersion && DeviceState.CurrentAction.State == ActionStateEnum.Done)) return true;

			_logger.Info(Name + " Запрос версии");
			DeviceState.CurrentAction.Action = ActionsEnum.AskVersion;
			DeviceState.CurrentAction.State = ActionStateEnum.InProgress;
			var version = await AskVersion(token);
			// On failure CurrentAction stays AskVersion with State Error, as set by ParseError, so
			// the next call repeats the request instead of skipping it.
			if (version.IsFailure) return version.Error;

			DeviceState.VersionInitial = version.Value;
			_logger.Info($"{Name} Начальная версия {DeviceState.VersionInitial}");
			DeviceState.InitVersionGetDateTime = DateTime.Now;
			DeviceState.CurrentAction.State = ActionStateEnum.Done;
			// A matching version yields a successful Result holding false rather than an error,
			// telling the caller there is nothing to flash. isForceUpdate overrides this and
			// continues with true.
			if (IsEqualVersion(DeviceState.VersionInitial, containerVersion) && !isForceUpdate)
			{
				DeviceState.ErrorsState = ErrorsStateEnum.EqualVersion;
				_logger.Info(Name + " версия совпала");
				return false;
			}
						
			DeviceState.ErrorsState = ErrorsStateEnum.InProgress;

			return true;
		}
		/// <summary>
		/// Запрос очистки хранилища устройства
		/// </summary>
		public async Task<Result<bool, Error>> RequestClear(CancellationToken token)
		{
			var result = await ConnectToDevice(token);
			if (result.IsFailure) return result;

			_logger.Info(Name + " Запрос очистки");
			var clearResult = await DeviceLib.RequestClear(token);
			if (clearResult.IsFailure)
			{
				var error = clearResult.Error;
				ParseError(error);
				_logger.Info($"{Name} Ошибка очистки: {error.Message}");

			}
			else
			{
				_logger.Info($"{Name} Успешная очистка");
			}

			return clearResult;
		}

		/// <summary>
		/// Инициализация перезаписи
		/// </summary>
		public async Task<Result<bool, Error>> Init(bool forceClear, CancellationToken token)
		{
			// Same skip rule as CheckVersion, applied to the Init stage.
			if (DeviceState.CurrentAction.Action > ActionsEnum.Init || (DeviceState.CurrentAction.Action == ActionsEnum.Init && DeviceState.CurrentAction.State == ActionStateEnum.Done)) return true;

			DeviceState.CurrentAction.Action = ActionsEnum.Init;
			DeviceState.CurrentAction.State = ActionStateEnum.InProgress;

			//чистка, если нужно
			if (forceClear)
			{
				// RequestClear connects on its own and already records failures through
				// ParseError, so the error is only passed up here.
				var clearResult = await RequestClear(token);
				if (clearResult.IsFailure)
				{
					// RequestClear already called ParseError.
					return clearResult.Error;
				}
			}

			await ConnectToDevice(token);
			//Запрос инициализации
			DeviceState.LastBlockDateTime = DateTime.Now;
			DeviceState.RequestsAll++;
			// The value returned by RequestInit is stored as DeviceState.LastBlock.
			// ResetDeviceUpdateInfo later sets it back to 0.
			var result = await DeviceLib.RequestInit(token);
			if (result.IsFailure)
			{
				var error = result.Error;
				ParseError(error);
				_logger.Error($"{Name} Ошибка инициализации: {error.Message}");
				return result.Error;
			}

			var lastBlock = result.Value;
			DeviceState.LastBlock = lastBlock;

			_logger.Info($"{Name} Успешная инициализация");
			DeviceState.CurrentAction.State = ActionStateEnum.Done;
			DeviceState.InitDoneDateTime = DateTime.Now;
			DeviceState.ErrorsState = ErrorsStateEnum.InProgress;
			return true;
		}
		/// <summary>
		/// Отправка блока на запись
		/// </summary>
		public async Task<Result<int, Error>> SendBlock(int blockNum, CancellationToken token)
		{
			// There is no stage check here, and CurrentAction.Action is left unchanged; the caller
			// decides which block numbers are sent and in what order.
			DeviceState.LastBlockDateTime = DateTime.Now;
			DeviceState.RequestsAll++;
			var result = await ConnectToDevice(token);
			if (result.IsFailure) return result.Error;

			var sendResult = await DeviceLib.RequestSendBlock(blockNum, token);
			if (sendResult.IsFailure)
			{
				var error = sendResult.Error;
				ParseError(error);
				_logger.Error($"{Name} ошибка отправки блока: {error.Message}");
				return sendResult.Error;
			}

			// Success sets State back to InProgress, which replaces an Error state left by an
			// earlier failed send.
			DeviceState.CurrentAction.State = ActionStateEnum.InProgress;
			return sendResult.Value;
		}

		/// <summary>
		/// Запрос количества записанных блоков
		/// </summary>
		public async Task<Result<uint, Error>> GetUploadStateReq(CancellationToken token)
		{
			// Unlike the other requests, this one does not increment RequestsAll, and
			// LastBlockDateTime is only stamped after a successful connect.
			var connection = await ConnectToDevice(token);
			if (connection.IsFailure) return connection.Error;

			DeviceState.LastBlockDateTime = DateTime.Now;
			//Запрос кол-ва записанных блоков
			var uploadResult = await DeviceLib.RequestUploadState(token);
			if (uploadResult.IsFailure)
			{
				var error = uploadResult.Error;
				ParseError(error);
				_logger.Info($"{Name} Ошибка запроса кол-ва записанных блоков: {error.Message}");
				return error;
			}

			_logger.Info($"{Name} Кол-во записанных блоков: {uploadResult.Value}");
			return uploadResult;
		}

		/// <summary>
		/// Запрос недостающих блоков
		/// </summary>
		public async Task<Result<IEnumerable<int>, Error>> GetMissedBlocks(CancellationToken token)
		{
			_logger.Info(Name + " Запрос недостающих блоков");
			DeviceState.LastBlockDateTime = DateTime.Now;
			DeviceState.RequestsAll++;
			//Запрос недостающих блоков в количестве байт
			var connect = await ConnectToDevice(token);
			if (connect.IsFailure) return connect.Error;

			var missedBlocksResult = await DeviceLib.RequestMissedBlocks(token);
			if (missedBlocksResult.IsFailure)
			{
				_logger.Info($"{Name} Ошибка получения недостающих блоков: {missedBlocksResult.Error}");
				ParseError(missedBlocksResult.Error);

				return missedBlocksResult.Error;
			}

			_logger.Info($"Недостающих блоков: {missedBlocksResult.Value.Count()}");
			return missedBlocksResult;
		}

		public async Task<Result<bool, Error>> Apply(TimeSpan deferredTime, TimeSpan applyWaitTime,
			Func<Device, CancellationToken, Task> saver, CancellationToken token)
		{
			// Same skip rule as CheckVersion, applied to the Apply stage.
			if (DeviceState.CurrentAction.Action > ActionsEnum.Apply
			    || (DeviceState.CurrentAction.Action == ActionsEnum.Apply && DeviceState.CurrentAction.State == ActionStateEnum.Done)) return true;

			DeviceState.CurrentAction.Action = ActionsEnum.Apply;
			DeviceState.CurrentAction.State = ActionStateEnum.InProgress;

			DeviceState.LastBlockDateTime = DateTime.Now;
			DeviceState.RequestsAll++;
			//Запрос применения 
			_logger.Info(Name + " Отправка команды на применение");
			//Сохранить статистику
			await saver(this, token);
			
			// The saver callback has already run at this point, so statistics are stored even when
			// the connection or the apply request then fails.
			var connect = await ConnectToDevice(token);
			if (connect.IsFailure) return connect.Error;

			// ApplySendDateTime is stamped whether or not the apply request succeeded.
			var applyResult = await DeviceLib.RequestApply(deferredTime, token);
			DeviceState.ApplySendDateTime = DateTime.Now;
			//Ошибка
			if (applyResult.IsFailure)
			{
				var error = applyResult.Error;
				ParseError(error);
				_logger.Error($"{Name} Ошибка применения: {error.Message}");
				//Если ошибка с устройства - очищаем устройство
				if (error.IsDeviceError)
				{
					// Only a device-side error rewinds the device and marks NotApply. Connection
					// errors and timeouts keep the state ParseError gave them, with Action still
					// Apply and not Done, so Apply runs again on the next call.
					await ResetDeviceUpdateInfo(token);
					DeviceState.ErrorsState = ErrorsStateEnum.NotApply;
				}
				return error;
			}

			// With no deferral the method waits applyWaitTime before marking Done. If the token is
			// cancelled, Task.Delay throws OperationCanceledException instead of returning a
			// failed Result.
			if (deferredTime == TimeSpan.Zero)
			{
				_logger.Info(Name + " Ожидание применения ВПО: " + applyWaitTime);
				await Task.Delay(applyWaitTime, token);
			}

			DeviceState.CurrentAction.State = ActionStateEnum.Done;
			DeviceState.ErrorsState = ErrorsStateEnum.InProgress;
			return applyResult;
		}

		/// <summary>
		/// Запрос версии после применения
		/// </summary>
		public async Task<Result<bool, Error>> AskVersionAfterApply(DeviceVersion containerVersion, CancellationToken token)
		{
			// There is no skip check here: this step always runs and overwrites CurrentAction with
			// CheckUpdate.
			DeviceState.CurrentAction.Action = ActionsEnum.CheckUpdate;
			DeviceState.CurrentAction.State = ActionStateEnum.InProgress;
			_logger.Info(Name + " Запрос версии  после применения");
			//Запрос версии
			var versionResult = await AskVersion(token);
			if (versionResult.IsFailure) return versionResult.Error;

			DeviceState.CurrentAction.State = ActionStateEnum.Done;
			DeviceState.VersionNew = versionResult.Value;

			_logger.Info($"{Name} Новая версия {DeviceState.VersionNew}");
			DeviceState.NewVersionGetDateTime = DateTime.Now;

			//Если версии совпали - обновление прошло успешно
			if (IsEqualVersion(DeviceState.VersionNew, containerVersion))
			{
				_logger.Info(Name + " Устройство обновлено");
				DeviceState.ErrorsState = ErrorsStateEnum.Updated;
				return true;
			}
			
			_logger.Error(Name +" версия устройства не совпадает с версией контейнера");
			//Версия не  совпала - сброс устройства что бы обновлять еще раз
			var resetResult = await ResetDeviceUpdateInfo(token);
			// NotApply is set only if the clear worked; otherwise the error state from ParseError
			// stays. Either way the update failed.
			if (resetResult.IsSuccess)
			{
				DeviceState.ErrorsState = ErrorsStateEnum.NotApply;
				return Error.DeviceError(Name + " версия устройства не совпадает с версией контейнера");
			}

			return resetResult;
		}

		/// <summary>
		/// Отключиться от устройства
		/// </summary>
		internal async Task<Result<bool, Error>> Disconnect(CancellationToken token)
		{
			_logger.Info(Name + " Завершение сеанса");
			// DeviceState is not touched; the library's result is returned as it is.
			return await DeviceLib.DisconnectFromDevice(token);
		}

		private bool IsEqualVersion(DeviceVersion first, DeviceVersion second)
		{
			return DeviceLib.IsEqualVersion(first, second);
		}
		/// <summary>
		/// Сброс данных об обновлении.
		/// </summary>
		private async Task<Result<bool, Error>> ResetDeviceUpdateInfo(CancellationToken token)
		{
			_logger.Info(Name + " Требуется рестарт обновления");
			var clearRes = await RequestClear(token);
			// These lines run even when the clear failed, so progress is always rewound: LastBlock
			// becomes 0, and CurrentAction becomes Startup with State NoInfo.
			DeviceState.LastBlock = 0;
			DeviceState.CurrentAction.Action = ActionsEnum.Startup;
			DeviceState.CurrentAction.State = ActionStateEnum.NoInfo;
			return clearRes;
		}
		private void ParseError(Error error)
		{
			// Error types not listed here leave ErrorsState unchanged. The error counter and the
			// Error state below are still set for every error.
			switch (error.ErrorType)
			{
				case ErrorType.ConnectionTimeout:
					DeviceState.ErrorsState = ErrorsStateEnum.Timeout;
					break;
				case ErrorType.ConnectionError:
					DeviceState.ErrorsState = ErrorsStateEnum.BadConnection;
					break;
				case ErrorType.DeviceError:
					DeviceState.ErrorsState = ErrorsStateEnum.DeviceError;
					break;
				case ErrorType.IncompatibleVersion:
					DeviceState.ErrorsState = ErrorsStateEnum.IncompatibleVersion;
					break;
			}

			DeviceState.RequestsErrors++;
			DeviceState.CurrentAction.State = ActionStateEnum.Error;
			// Cancellation overrides the mapped state, except for a timeout, which keeps Timeout
			// even when its exception is an OperationCanceledException.
			if (error.Exception is OperationCanceledException && error.ErrorType != ErrorType.ConnectionTimeout)
			{
				DeviceState.ErrorsState = ErrorsStateEnum.Cancelled;
			}
			
			_logger.Error(error.Message);
		}
	}
}
