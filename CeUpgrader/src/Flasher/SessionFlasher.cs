/*
 * Drives a firmware update session. The session's devices are grouped by the hash of their
 * connection settings. Each pass of LocalStartFlash keeps starting one task per group whose
 * channel is not busy, with at most ThreadCount running at once, and each task flashes its devices
 * in turn. A device goes through a version check, init, main blocks, missed blocks, apply and a
 * version check after apply, and its state is saved through DevicesProvider after each step so a
 * later pass resumes there. When TimeToShare is non-zero, a repeating timer alternately cancels
 * the running pass and starts a new one. When DeferredApplyTime is positive, devices only receive
 * blocks, and the apply and later version check go to a connection's remaining devices together
 * once all are ready.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CeUpgrader.Storage;
using CeUpgrader.SaveLoadProviders;
using System.Threading;
using CeUpgr = CeUpgraderCommon;
using System.Linq;
using CeUpgrader.Models;
using System.Timers;
using CeUpgrader.Logger;
using CeUpgraderCommon;
using CeUpgrader.DirectAccess;
using CSharpFunctionalExtensions;

namespace CeUpgrader.Flasher
{
    /// <summary>
    /// Every field is per instance, so each session has its own channel waits, concurrency limit,
    /// timer and completion source.
    /// </summary>
    public class SessionFlasher
    {
        /// <summary>
        /// Repeats every TimeToShare while a time-shared session runs; each tick either stops the
        /// current pass or starts the next one.
        /// </summary>
        private readonly System.Timers.Timer _timer = new System.Timers.Timer();
        /// <summary>
        /// Completed with true when a pass ends with no device left to update, or cancelled once
        /// the caller's token is cancelled in time-shared mode; StartFlash returns its task only in
        /// that mode.
        /// </summary>
        private readonly TaskCompletionSource<bool> _taskCompletionSource = new TaskCompletionSource<bool>();
        private readonly Session _session;
        private readonly DynamicLibStorage _dynamicLibStorage;
        private readonly LoggerFactory _loggerFactory;
        private readonly ConnectionLibProvider _libProvider;
        private readonly DevicesProvider _devicesProvider;
        private readonly SessionSettings _sessionOptions;
        /// <summary>
        /// Caps how many channel groups flash at once; ThreadCount must be at least one, or every
        /// group task waits until cancellation.
        /// </summary>
        private readonly SemaphoreSlim _semaphore;
        private readonly ILogger _logger;

        /// <summary>
        /// Linked to the caller's token in time-shared mode; its cancellation, unlike a timer stop,
        /// ends the whole session.
        /// </summary>
        private CancellationTokenSource _initToken = new CancellationTokenSource();
        /// <summary>
        /// True while LocalStartFlash runs; the timer reads it to decide whether a tick stops or
        /// starts a pass.
        /// </summary>
        private bool isActive;
        /// <summary>
        /// Hashes the current pass is waiting on; the free-channel handler ignores any other hash.
        /// </summary>
        private IEnumerable<string> _localHashes = Enumerable.Empty<string>();
        /// <summary>
        /// Starts at zero with a maximum of one, so it acts as a wake-up signal for
        /// WaitForFreeChannels.
        /// </summary>
        private readonly SemaphoreSlim _hashSemaphore = new SemaphoreSlim(0, 1);
        /// <summary>
        /// Token of the current pass in time-shared mode, replaced on each restart by a new source
        /// linked to _initToken so a timer stop cancels only that pass.
        /// </summary>
        private CancellationTokenSource _localCTS = new CancellationTokenSource();
        public SessionFlasher(Session session, ConnectionLibProvider connectionLibProvider, 
            DevicesProvider devicesProvider, DynamicLibStorage dynamicLibStorage, LoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _session = session;
            _dynamicLibStorage = dynamicLibStorage;
            _libProvider = connectionLibProvider;
            _devicesProvider = devicesProvider;
            _sessionOptions = session.Settings;
            _semaphore = new SemaphoreSlim((int)_sessionOptions.ThreadCount);
            _logger = _loggerFactory.CreateLogger(_session.Name);
            // The handler is attached here, but the timer only runs once StartFlash starts it with
            // a non-zero TimeToShare.
            _timer.Elapsed += _timer_Elapsed;
        }

        /// <summary>
        /// Raised on a thread-pool thread each interval. Example with a TimeToShare of ten minutes:
        /// a pass runs for ten minutes and is cancelled, then the next tick ten minutes later
        /// starts a new pass that resumes from the saved device states.
        /// </summary>
        private void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (isActive)
            {
                _logger.Info($"Остановка сессии по таймеру. Старт через: {_sessionOptions.TimeToShare}");
                LocalStopSession();
            }
            else
            {
                // A fresh source is needed because the previous one was cancelled; linking it to
                // _initToken lets the caller's cancellation still reach the new pass.
                _localCTS = CancellationTokenSource.CreateLinkedTokenSource(_initToken.Token);
                _ = LocalStartFlash(_localCTS.Token);
            }
        }

        /// <summary>
        /// With a zero TimeToShare the pass runs once on the caller's token and its own task is
        /// returned; a cancellation there is caught inside LocalStartFlash, so that task still
        /// completes without throwing.
        /// </summary>
        public Task StartFlash(CancellationToken token)
        {
            if (_sessionOptions.TimeToShare == TimeSpan.Zero)
            {
                return LocalStartFlash(token);
            }
            _initToken = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Cancelling the caller's token stops the pass and, because _initToken is then
            // cancelled, also stops the timer and cancels the session task.
            _initToken.Token.Register(() => LocalStopSession());
            _localCTS = CancellationTokenSource.CreateLinkedTokenSource(_initToken.Token);

            _timer.AutoReset = true;
            double interval = _sessionOptions.TimeToShare.TotalMilliseconds;
            // System.Timers.Timer rejects intervals above int.MaxValue milliseconds, about 24.8
            // days, so a longer TimeToShare such as 30 days (2,592,000,000 ms) is capped.
            _timer.Interval = interval > int.MaxValue ? int.MaxValue : interval;
            _timer.Start();

            // The first pass starts at once; the timer's first tick, one interval later, stops it.
            _ = LocalStartFlash(_localCTS.Token);

            // The passes' own tasks are not awaited; the caller observes the session only through
            // this completion source.
            return _taskCompletionSource.Task;
        }
        /// <summary>
        /// Called by the timer and by the caller's token. A timer call only cancels the current
        /// pass and keeps the timer running for the next start; once _initToken is cancelled the
        /// session is ended for good.
        /// </summary>
        private void LocalStopSession()
        {
            _localCTS?.Cancel();
            if (_initToken.IsCancellationRequested)
            {
                _timer.Stop();
                _timer.Dispose();
                // Try: the session may already have completed, or complete at the same moment.
                _taskCompletionSource.TrySetCanceled();
            }
        }

        /// <summary>
        /// Builds the work list for a pass. Devices are grouped by ConnectionSettingId, each
        /// group's settings are looked up, and groups whose settings share a hash are merged. For
        /// example, devices with setting ids 1, 1 and 2, where ids 1 and 2 both give hash h, end up
        /// as one list of three under h. A missing setting throws, which LocalStartFlash logs as
        /// fatal before completing the session.
        /// </summary>
        private Dictionary<string, List<DeviceState>> CreateListForUpdate(Session session, ConnectionLibProvider libProvider)
        {
            var devGroupedBySettingId = session.Devices.GroupBy(dev => dev.ConnectionSettingId);
            var devicesByHash = new Dictionary<string, List<DeviceState>>();

            foreach (var devGroup in devGroupedBySettingId)
            {
                var settingsResult = libProvider.GetSettingsById(devGroup.Key);
                if (settingsResult.IsFailure)
                {
                    string error = $"Ошибка получения настроек канала связи #{devGroup.Key}: {settingsResult.Error}";
                    _logger.Error(error);
                    throw new Exception(error);
                }
                string connectionHash = settingsResult.Value.Hash;

                // TryAdd leaves an existing list in place, so a second settings id with the same
                // hash appends to it.
                _ = devicesByHash.TryAdd(connectionHash, new List<DeviceState>());
                devicesByHash[connectionHash].AddRange(devGroup);
            }

            return devicesByHash;
        }

        /// <summary>
        /// True when at least one device of the list is not yet in a final state; an empty list
        /// gives false.
        /// </summary>
        private bool CheckDeviceListForUpdate(IEnumerable<DeviceState> devList)
            => devList.Any(dev => DeviceNeedUpdate(dev));

        /// <summary>
        /// Publishes the hashes the pass is waiting on, then blocks until one of them is freed or
        /// the token is cancelled; it does not block if one was freed before they were published.
        /// _localHashes is cleared again so that later frees are ignored.
        /// </summary>
        private async Task WaitForFreeChannels(IEnumerable<string> hashes, CancellationToken token)
        {
            _localHashes = hashes;
            // A release left in the semaphore by an earlier event makes this wait return at once;
            // the main loop then simply checks availability again.
            if (hashes.All(_libProvider.IsBusy)) await _hashSemaphore.WaitAsync(token);
            _localHashes = Enumerable.Empty<string>();
        }

        /// <summary>
        /// Raised by the provider when a channel is released. It wakes the waiting pass only for a
        /// hash this session uses, and releases only an empty semaphore, whose maximum is one.
        /// </summary>
        private void _libProvider_FreeHashEvent(object sender, string e)
        {
            // Releasing a full SemaphoreSlim throws SemaphoreFullException, which the count check
            // avoids when frees repeat.
            if (_localHashes.Contains(e) && _hashSemaphore.CurrentCount == 0)
            {
                _logger.Debug($"Channel [{e}] now is free");
                _hashSemaphore.Release();
            }
        }

        /// <summary>
        /// Runs one pass. It loops until no group needs an update, each round starting a task per
        /// free channel and waiting for all of them before looking again. A cancellation returns
        /// early without completing the session, so a time-shared session can restart later; any
        /// other exception, or running out of work, falls through to stop the timer and complete
        /// the session with true.
        /// </summary>
        private async Task LocalStartFlash(CancellationToken token)
        {
            var taskList = new List<Task>();

            try
            {
                isActive = true;
                var listForUpdate = CreateListForUpdate(_session, _libProvider);
                // Subscribed before the loop so that frees during the pass can wake
                // WaitForFreeChannels; the finally unsubscribes on every exit.
                _libProvider.FreeHashEvent += _libProvider_FreeHashEvent;
                // проверка перед циклом
                if (listForUpdate.Values.All(l => !CheckDeviceListForUpdate(l)))
                {
                    _logger.Warning("Нет доступных для обновления устройств");
                }
                // если ни одна из групп не нуждается в обновлении - выходим из сессии
                while (listForUpdate.Values.Any(l => CheckDeviceListForUpdate(l)))
                {
                    // Lazy queries, so IsBusy is evaluated again on every Any and on the foreach. Only
                    // groups still needing an update count, so finished free ones do not spin the loop.
                    var needUpdate = listForUpdate.Where(val => CheckDeviceListForUpdate(val.Value));
                    var availableSettings = needUpdate.Where(val => !_libProvider.IsBusy(val.Key));
                    if (!availableSettings.Any())
                    {
                        _logger.Debug("No available channels");
                        await WaitForFreeChannels(needUpdate.Select(val => val.Key).ToList(), token);
                        // continue re-evaluates the lazy queries, so the next round sees whatever
                        // the channels now report.
                        continue;
                    }
                    foreach (var hashGroup in availableSettings)
                    {
                        token.ThrowIfCancellationRequested();

                        // The settings for the hash are used only to name the connection library
                        // for the task's loggers, taken from the first entry.
                        var connSetResult = _libProvider.GetSettingsByHash(hashGroup.Key);
                        if (connSetResult.IsFailure)
                        {
                            _logger.Warning(connSetResult.Error);
                            continue;
                        }
                        var settings = connSetResult.Value;
                        if (!settings.Any())
                        {
                            _logger.Error("Нет доступных каналов связи");
                            continue;
                        }
                        var connectionLibName = settings.First().LibName;

                        // hashGroup is the foreach variable, so each lambda captures its own
                        // group.
                        taskList.Add(Task.Run(async () =>
                        {
                            // Set once the slot is taken, so a wait ended by cancellation releases none.
                            bool slotTaken = false;
                            try
                            {
                                // Waiting inside the task, not before Task.Run, lets the loop
                                // start every free channel's task at once while at most
                                // ThreadCount of them run.
                                await _semaphore.WaitAsync(token);
                                slotTaken = true;
                                var devicesByHash = hashGroup.Value;

                                // Each settings id's connection gets only the devices of that
                                // settings id.
                                var devGroupedBySettingId = devicesByHash.GroupBy(dev => dev.ConnectionSettingId);
                                foreach (var devGroup in devGroupedBySettingId)
                                {
                                    // A child of the session logger, named after the connection
                                    // library, is made for each settings id.
                                    var connectionLogger = (FileLogger)_loggerFactory.CreateLogger(_logger, connectionLibName);

                                    // A connection that cannot be created skips only its own
                                    // settings id.
                                    var connResult = _libProvider.GetConnectionLibById(devGroup.Key, connectionLogger);
                                    if (connResult.IsFailure)
                                    {
                                        _logger.Warning(connResult.Error);
                                        continue;
                                    }

                                    var connection = connResult.Value;

                                    // PrepareSession also sets the session's TotalBlocks, which
                                    // SendMainBlocks reads.
                                    var updateListResult = await PrepareSession(connection, devGroup.ToList(), connectionLogger, token);
                                    if (updateListResult.IsFailure)
                                    {
                                        // A failed preparation stops the whole group, including
                                        // settings ids not yet reached.
                                        break;
                                    }
                                    var updateList = updateListResult.Value;
                                    token.ThrowIfCancellationRequested();
                                    try
                                    {
                                        foreach (var device in updateList)
                                        {
                                            token.ThrowIfCancellationRequested();
                                            // Devices already in a final state are skipped,
                                            // including ones finished by a deferred apply earlier
                                            // in this list.
                                            if (!DeviceNeedUpdate(device.DeviceState))
                                            {
                                                continue;
                                            }
                                            // AddressFlash turns a cancellation into a failed
                                            // result instead of throwing, so the token checks that
                                            // follow are what end this loop.
                                            var result = await AddressFlash(device, token);
                                            if (result.IsFailure)
                                            {
                                                _logger.Error(result.Error);
                                            }
                                            else if (_sessionOptions.DeferredApplyTime > TimeSpan.Zero)
                                            {
                                                // Runs after every successful device, but acts only
                                                // once all devices of updateList still needing an
                                                // update are ready, in practice after the last one
                                                // has its blocks.
                                                await CheckForDeferredApply(updateList, _session.FirmwareContainer.Version, token);
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        // Disconnects after each settings id even when flashing
                                        // threw, passing the same token.
                                        await connection.DisconnectAsync(token);
                                        _logger.Debug("Конец итерации обновления " + connection.Name);
                                    }
                                }
                            }
                            finally
                            {
                                // Always releases the channel, and the concurrency slot if taken, even
                                // on cancellation or an exception, so other groups and sessions can
                                // proceed.
                                _libProvider.FreeHash(hashGroup.Key);
                                if (slotTaken) _ = _semaphore.Release();
                            }
                        }));
                    }
                    // преднамеренно делаем синхронно, чтобы за одну итерацию обновить все устройства на одном канале
                    await Task.WhenAll(taskList).ConfigureAwait(false);
                    // Reached once every group task of this round has finished; taskList also
                    // holds earlier rounds' tasks, which are already complete. A task that failed
                    // rethrows from WhenAll and ends the pass through the general catch.
                    _logger.Debug("Tasks completed");
                }
            }
            catch (OperationCanceledException)
            {
                _logger.Debug($"Operation cancelled");
                _logger.Info($"########### Обновление остановлено ###########");
                // Returning here skips the completion below, leaving the session open for the next
                // timer start.
                return;
            }
            catch (Exception ex)
            {
                // The exception is logged, not rethrown, and the session is then completed with
                // true like a normal end.
                _logger.Fatal($"Критическая ошибка обновления -- {ex.Message}");
                _logger.Trace(ex.GetExceptionDescription());
            }
            finally
            {
                isActive = false;
                _libProvider.FreeHashEvent -= _libProvider_FreeHashEvent;
                taskList.ForEach(t =>
                {
                    // A task still running when the pass is cancelled cannot be disposed.
                    if (t.IsCompleted) t.Dispose();
                });
            }
            // Stopping the timer keeps a later tick from starting another pass once the work is
            // done.
            _timer.Stop();
            _taskCompletionSource.TrySetResult(true);
            _logger.Info($"########### Сессия завершила работу ###########");
        }

        /// <summary>
        /// Devices flagged for IEC direct access get the connection wrapped in a
        /// DirectAccessDecorator using the protocol timeout; the others use the connection as it
        /// is. Each flagged device gets its own decorator around the shared connection.
        /// </summary>
        private IConnectionLib DirectAccessFactory(IConnectionLib connectionLib, DeviceState deviceState)
        {
            if (deviceState.IsIECDirectAccess)
            {
                return new DirectAccessDecorator(connectionLib,_session.ProtocolSettings.Timeout, _logger);
            }
            return connectionLib;
        }

        /// <summary>
        /// The final states are EqualVersion, IncompatibleVersion, Updated and TriesLimit, plus
        /// AskVersionOnly when only versions are asked. Any other state, such as Cancelled or
        /// BadConnection, keeps the device in the work list, so passes keep retrying it; with
        /// RetryToUpdateDevice at zero nothing caps those retries.
        /// </summary>
        private bool DeviceNeedUpdate(DeviceState dev)
        {
            bool result = dev.ErrorsState != ErrorsStateEnum.EqualVersion &&
                          dev.ErrorsState != ErrorsStateEnum.IncompatibleVersion &&
                          dev.ErrorsState != ErrorsStateEnum.Updated &&
                          dev.ErrorsState != ErrorsStateEnum.TriesLimit;

            if (_sessionOptions.AskVersionOnly)
            {
                result &= dev.ErrorsState != ErrorsStateEnum.AskVersionOnly;
            }

            return result;
        }

        /// <summary>
        /// Builds the device objects for one connection. A device library is created with a logger
        /// under the connection's, given the protocol settings and loaded with the firmware
        /// container, whose block count becomes the session's TotalBlocks. All returned devices
        /// share that one device library and connection. It awaits nothing, so its task is already
        /// complete when returned.
        /// </summary>
        private async Task<Result<IEnumerable<Device>>> PrepareSession(IConnectionLib connection, List<DeviceState> deviceStates, FileLogger connectionLogger, CancellationToken token)
        {
            _logger.Debug("Начало итерации обновления " + connection.Name);
            IDeviceLib deviceLib;
            var deviceLibResult = _dynamicLibStorage.DeviceFactory.CreateDeviceLib(_session.DeviceLibName, connection, _loggerFactory.CreateLogger(connectionLogger, _session.DeviceLibName));
            if (deviceLibResult.IsFailure)
            {
                return Result.Failure<IEnumerable<Device>>(deviceLibResult.Error);
            }
            deviceLib = deviceLibResult.Value;
            deviceLib.Settings = _session.ProtocolSettings;

            var contResult = deviceLib.LoadContainer(_session.FirmwareContainer);
            if (contResult.IsFailure)
            {
                string error = $"Ошибка загрузки контейнера устройством: {contResult.Error.Message}";
                _logger.Error(error);
                return Result.Failure<IEnumerable<Device>>(error);
            }
            _session.TotalBlocks = contResult.Value;
            return deviceStates.Select(d => new Device(d, DirectAccessFactory(connection, d), deviceLib, _logger)).ToList();
        }

        /// <summary>
        /// Persists the device state through DevicesProvider; called after each step so progress
        /// survives a stop.
        /// </summary>
        private async Task SaveFlashState(Device device, CancellationToken token)
        {
            await _devicesProvider.PutDeviceAsync(device.DeviceState, token);
        }
        /// <summary>
        /// Runs one attempt on one device and saves its state after each step so an interrupted
        /// attempt can resume. In deferred mode, success means the blocks are delivered and the
        /// device waits for the group's apply.
        /// </summary>
        private async Task<Result> AddressFlash(Device device, CancellationToken token)
        {
            try
            {
                _logger.Info($"Начали работу с {device.Name}");
                var settings = _sessionOptions;
                // A RetryToUpdateDevice of zero means no limit. With a limit of 3, a device
                // arriving here with TriesToUpdate at 3 is marked TriesLimit, which removes it
                // from all further work.
                if (settings.RetryToUpdateDevice > 0 && device.DeviceState.TriesToUpdate >= settings.RetryToUpdateDevice)
                {
                    _logger.Info($"Закончились попытки обновить устройство {device.Name}");
                    device.DeviceState.ErrorsState = ErrorsStateEnum.TriesLimit;
                    await SaveFlashState(device, token);
                    return Result.Failure("Закончились попытки обновить устройство " + device.Name);
                }

                // An attempt interrupted by cancellation is not counted again when it resumes.
                if (device.DeviceState.ErrorsState != ErrorsStateEnum.Cancelled)
                {
                    device.DeviceState.TriesToUpdate++;
                }
                device.DeviceState.ErrorsState = ErrorsStateEnum.InProgress;
                await SaveFlashState(device, token);

                var versionInit = await device.CheckVersion(settings.ForceUpdate, _session.FirmwareContainer.Version, token);

                // In ask-version-only mode a successful check is the whole job, and the state
                // recorded here is final under DeviceNeedUpdate.
                if (versionInit.IsSuccess && settings.AskVersionOnly)
                {
                    device.DeviceState.ErrorsState = ErrorsStateEnum.AskVersionOnly;
                    await device.Disconnect(token);
                }
                await SaveFlashState(device, token);

                token.ThrowIfCancellationRequested();

                // A failed check, ask-version-only mode or a false value from CheckVersion ends
                // the attempt before any block is sent.
                if (versionInit.IsFailure || settings.AskVersionOnly || !versionInit.Value)
                {
                    return Result.Failure("On ask version");
                }

                // Each step's state is saved before the cancellation check, so the outcome of the
                // step is stored even when the pass is stopping.
                var init = await device.Init(settings.ForceClear, token);
                await SaveFlashState(device, token);

                token.ThrowIfCancellationRequested();

                if (init.IsFailure)
                {
                    return Result.Failure("On init");
                }
                if (!await SendMainBlocks(device, token))
                {
                    return Result.Failure("Main blocks");
                }

                token.ThrowIfCancellationRequested();

                if (!await SendMissedBlocks(device, token))
                {
                    return Result.Failure("On send blocks");
                }

                token.ThrowIfCancellationRequested();

                // In deferred mode the attempt stops once the blocks are delivered; the apply is
                // left to CheckForDeferredApply.
                if (settings.DeferredApplyTime > TimeSpan.Zero)
                {
                    _logger.Info($"{device.Name} Ожидание отложенного применения");
                    return Result.Success();
                }

                // DeferredApplyTime is zero or less here; SaveFlashState is passed so Apply can
                // save state during its own steps.
                var apply = await device.Apply(settings.DeferredApplyTime, settings.ApplyWaitTime, SaveFlashState, token);
                await SaveFlashState(device, token);

                token.ThrowIfCancellationRequested();

                if (apply.IsFailure)
                {
                    return Result.Failure("On apply");
                }

                var afterApply = await device.AskVersionAfterApply(_session.FirmwareContainer.Version, token);
                await SaveFlashState(device, token);

                if (afterApply.IsFailure)
                {
                    return Result.Failure("On ask version after apply");
                }
                await device.Disconnect(token);

                return Result.Success();
            }
            catch (OperationCanceledException ex)
            {

                _logger.Debug($"Cancel by user");
                device.DeviceState.ErrorsState = ErrorsStateEnum.Cancelled;
                // The token is already cancelled, so CancellationToken.None lets this save go
                // through. The Cancelled state keeps TriesToUpdate unchanged on the next attempt.
                await SaveFlashState(device, CancellationToken.None);
                return Result.Failure(ex.Message);
            }
            catch (Exception ex)
            {
                // BadConnection leaves the device eligible for another attempt in a later round.
                device.DeviceState.ErrorsState = ErrorsStateEnum.BadConnection;
                return Result.Failure(ex.Message);
            }
        }
        /// <summary>
        /// Sends the firmware blocks from the saved LastBlock up to TotalBlocks - 1, saving after
        /// each block, and checks the device's upload counter every BlocksBeforeCheck blocks.
        /// </summary>
        public async Task<bool> SendMainBlocks(Device device, CancellationToken token)
        {
            /*
             * Если сессия была остановлена не устройством и она была при отправке блоков,
             * то пропускаем повторную отправку
             */
            if (device.DeviceState.CurrentAction.Action > ActionsEnum.SendMainBlocks)
            {
                return true;
            }

            // Marking the action before sending lets a stopped attempt resume here from LastBlock.
            device.DeviceState.CurrentAction.Action = ActionsEnum.SendMainBlocks;
            device.DeviceState.CurrentAction.State = ActionStateEnum.InProgress;
            int blockToSend = device.DeviceState.LastBlock;
            // Checks count the blocks sent from here, not from block zero.
            int firstBlock = blockToSend;
            int sendBlockErrors = 0;
            var uploadStateResult = await device.GetUploadStateReq(token);
            if (uploadStateResult.IsFailure)
            {
                return false;
            }

            // The device's upload counter before sending, then at the last check. CheckReceiveQuality
            // compares against it.
            var wasUpload = uploadStateResult.Value;

            int total = _session.TotalBlocks;
            while (blockToSend < total)
            {
                token.ThrowIfCancellationRequested();

                _logger.Info($"{device.Name} #{blockToSend}/{total - 1}");

                // SendBlock returns a block number that becomes the new position; if it returns 14
                // after block 10 was sent, the next block sent is 15.
                var result = await device.SendBlock(blockToSend, token);

                if (result.IsFailure)
                {
                    _logger.Error($"{device.Name} Ошибка отправки блока {blockToSend}");
                    // Only consecutive failures count, since a success resets the counter; the
                    // sixth failure in a row drops the device as BadConnection.
                    if (++sendBlockErrors > 5)
                    {
                        _logger.Warning($"{device.Name} Плохое качество приема. Пропускаем работу с устройством.");
                        device.DeviceState.ErrorsState = ErrorsStateEnum.BadConnection;
                        return false;
                    }
                }
                else
                {
                    sendBlockErrors = 0;
                    blockToSend = result.Value;
                    device.DeviceState.LastBlock = blockToSend;
                    device.DeviceState.ErrorsState = ErrorsStateEnum.InProgress;
                }
                // Incremented after a failure too, so a block that could not be sent is left for
                // SendMissedBlocks.
                blockToSend++;

                await SaveFlashState(device, token);

                // Every BlocksBeforeCheck blocks, the counter must have grown enough since the last
                // check or the device is dropped.
                if ((blockToSend - firstBlock) % _sessionOptions.BlocksBeforeCheck == 0)
                {
                    // Example: with firstBlock 20 and BlocksBeforeCheck 50, checks run when
                    // blockToSend reaches 70, then 120. A jump returned by SendBlock can step over
                    // a multiple and skip a check.
                    var qualityResult = await CheckReceiveQuality(wasUpload, device, token);
                    if (qualityResult.IsFailure || !qualityResult.Value.Good)
                    {
                        return false;
                    }
                    wasUpload = qualityResult.Value.Upload;
                }
            }
            // Records when the main blocks finished, saved with the Done state.
            device.DeviceState.MainBlocksSendDateTime = DateTime.Now;
            device.DeviceState.CurrentAction.State = ActionStateEnum.Done;
            await SaveFlashState(device, token);

            return true;
        }

        /// <summary>
        /// Проверка качества приема основных блоков
        /// </summary>
        private async Task<Result<(bool Good, uint Upload), CeUpgr.Error>> CheckReceiveQuality(uint wasUpload, Device device, CancellationToken token)
        {
            // Good means the counter grew by more than BlocksBeforeCheck times
            // ReceptionQualityPercentage / 100; with 50 blocks and 80 percent, the growth must
            // exceed 40. The new counter is returned either way, so the next check compares
            // against it.
            _logger.Info($"{device.Name} Проверка качества приема");
            token.ThrowIfCancellationRequested();

            var uploadResult = await device.GetUploadStateReq(token);

            if (uploadResult.IsFailure)
            {
                // The error and the tuples below convert implicitly to the
                // CSharpFunctionalExtensions Result type.
                return uploadResult.Error;
            }

            uint nowUpload = uploadResult.Value;
            _logger.Debug($"{device.Name} Качество приема --  U:{nowUpload} wU:{wasUpload} -- U - wU = " + (nowUpload - wasUpload));

            var qualityThreshold = _sessionOptions.BlocksBeforeCheck * (_sessionOptions.ReceptionQualityPercentage / 100.0);
            if (nowUpload - wasUpload <= qualityThreshold)
            {
                _logger.Info($"{device.Name} Плохое качество приема. Доп. проверка. Пропускаем работу с устройством.");
                return (false, nowUpload);
            }
            _logger.Info($"{device.Name} Качество приема - ОК");
            return (true, nowUpload);
        }

        /// <summary>
        /// Asks the device for its missing blocks and resends them, round after round, until it
        /// reports none. The device is dropped if a round reports exactly the same non-empty list
        /// as the round before, or if consecutive send failures exceed the allowed count.
        /// </summary>
        public async Task<bool> SendMissedBlocks(Device device, CancellationToken token)
        {
            /*
             * Если сессия была остановлена не устройством и она была при отправке пропусков,
             * то пропускаем повторную отправку
             */
            if (device.DeviceState.CurrentAction.Action > ActionsEnum.CheckMissedBlocks)
            {
                return true;
            }

            device.DeviceState.CurrentAction.Action = ActionsEnum.CheckMissedBlocks;
            device.DeviceState.CurrentAction.State = ActionStateEnum.InProgress;

            int errorsCount = 0;
            var missedBlocksToCompare = new List<int>();

            _logger.Info($"{device.Name} Запрос пропусков");
            do
            {
                var missingResult = await device.GetMissedBlocks(token);
                if (missingResult.IsFailure)
                {
                    return false;
                }
                var missingBlocks = missingResult.Value;
                // Integer arithmetic: at 80 percent with 12 missing blocks, 20 * 12 / 100 gives 2,
                // so the third consecutive failure drops the device; with 4 missing it gives 0,
                // and any failure does.
                var allowedErrors = (100 - _sessionOptions.ReceptionQualityPercentage) * missingBlocks.Count() / 100;

                // The first round has nothing to compare, hence the Count check; an empty list
                // ends the loop before it is ever compared.
                if (missedBlocksToCompare.Count > 0 && missedBlocksToCompare.SequenceEqual(missingBlocks))
                {
                    _logger.Error($"{device.Name} Проверка получения пропущенных блоков. Плохое качество приема. Пропуск устройства");
                    return false;
                }
                // Copied so the next round compares against this round's list.
                missedBlocksToCompare = new List<int>(missingBlocks);

                if (missingBlocks.Any())
                {
                    _logger.Info($"{device.Name} Отправка недостающих блоков");
                    foreach (var blockNum in missingBlocks)
                    {
                        token.ThrowIfCancellationRequested();

                        _logger.Info($"{device.Name} M#{blockNum}");
                        var result = await device.SendBlock(blockNum, token);
                        if (result.IsFailure)
                        {
                            // errorsCount is not reset between rounds, only by a successful send.
                            errorsCount++;
                            if (errorsCount > allowedErrors)
                            {
                                _logger.Error($"{device.Name} Плохое качество приема. Пропуск устройства");
                                device.DeviceState.CurrentAction.State = ActionStateEnum.Error;
                                device.DeviceState.ErrorsState = ErrorsStateEnum.BadConnection;
                                await SaveFlashState(device, token);
                                return false;
                            }
                        }
                        else
                        {
                            device.DeviceState.ErrorsState = ErrorsStateEnum.InProgress;
                            errorsCount = 0;
                        }

                        await SaveFlashState(device, token);
                    }
                }
                token.ThrowIfCancellationRequested();
            }
            while (missedBlocksToCompare.Any());

            // Reached only after the device reported no missing blocks.
            device.DeviceState.CurrentAction.State = ActionStateEnum.Done;
            device.DeviceState.ErrorsState = ErrorsStateEnum.InProgress;

            await SaveFlashState(device, token);

            return true;
        }

        /// <summary>
        /// Called after each successful device in deferred mode. availableDevs is a lazy query, so
        /// each use re-reads the states and leaves out devices that have become final. An empty set
        /// passes both checks, and nothing is sent.
        /// </summary>
        private async Task CheckForDeferredApply(IEnumerable<Device> devices, DeviceVersion firmwareVersion, CancellationToken token)
        {
            var availableDevs = devices.Where(d => DeviceNeedUpdate(d.DeviceState));
            // Ready when every remaining device has either finished CheckMissedBlocks or reached
            // Apply in a state no greater than Error, so the apply goes out together once the last
            // device has its blocks.
            var isReadyForApply = CheckDevListByState(availableDevs, ActionsEnum.CheckMissedBlocks, ActionsEnum.Apply);
            _logger.Debug("Is ready for deff apply: " + isReadyForApply);
            if (isReadyForApply)
            {
                await DeferredApply(availableDevs, _sessionOptions.DeferredApplyTime, _sessionOptions.ApplyWaitTime, token);
            }

            token.ThrowIfCancellationRequested();

            // The same rule one step later: each device has finished Apply or is at CheckUpdate in
            // a state no greater than Error.
            var isReadyForAskVersion = CheckDevListByState(availableDevs, ActionsEnum.Apply, ActionsEnum.CheckUpdate);
            _logger.Debug("Is ready for ask version after deff apply: " + isReadyForAskVersion);
            if (isReadyForAskVersion)
            {
                _logger.Info("Ожидание запроса версии после удаленного применения");
                // Blocks this group task, which keeps its channel and concurrency slot, until
                // every device is due, checking every five minutes; cancellation ends the delay
                // with an exception.
                while (!IsDeferredAskVersionTime(availableDevs))
                {
                    _logger.Debug("Wait for ask version");
                    await Task.Delay(TimeSpan.FromMinutes(5), token).ConfigureAwait(false);
                }
                await DeferredAskVersion(availableDevs, firmwareVersion, token);
            }
        }

        /// <summary>
        /// forLessThenError matches any state that compares at or below ActionStateEnum.Error. All
        /// returns true for an empty sequence.
        /// </summary>
        private bool CheckDevListByState(IEnumerable<Device> devs, ActionsEnum forDone, ActionsEnum forLessThenError)
        {
            return devs.All(d =>
                   d.DeviceState.CurrentAction.Action == forDone && d.DeviceState.CurrentAction.State == ActionStateEnum.Done ||
                   d.DeviceState.CurrentAction.Action == forLessThenError && d.DeviceState.CurrentAction.State <= ActionStateEnum.Error);
        }

        /// <summary>
        /// A device is due once ApplySendDateTime plus ApplyWaitTime plus DeferredApplyTime has
        /// passed; with an apply sent at 10:00, a 5-minute wait and a 60-minute delay, it is due
        /// from 11:05. A single device that is not yet due makes the whole set wait.
        /// </summary>
        private bool IsDeferredAskVersionTime(IEnumerable<Device> devices)
        {
            foreach (var device in devices)
            {

                var triggerTime = device.DeviceState.ApplySendDateTime;
                if (triggerTime.Add(_sessionOptions.ApplyWaitTime).Add(_sessionOptions.DeferredApplyTime) > DateTime.Now)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends the apply with the deferred delay to each device in turn, counting it as a try. A
        /// failure on one device, including a cancellation thrown inside, is logged and the next
        /// device is tried; the next iteration's check then breaks out, and the final line throws.
        /// </summary>
        private async Task DeferredApply(IEnumerable<Device> devices, TimeSpan deferredTime, TimeSpan applyWaitTime, CancellationToken token)
        {
            _logger.Info("Отправка отложенного применения");
            foreach (var dev in devices)
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    dev.DeviceState.TriesToUpdate++;
                    await dev.Apply(deferredTime, applyWaitTime, SaveFlashState, token);
                    await SaveFlashState(dev, token);
                }

                catch (Exception ex)
                {
                    _logger.Error($"{dev.Name} Ошибка отложенного применения -- {ex.Message}");
                    _logger.Trace(ex.GetExceptionDescription());
                    continue;
                }
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Asks each device for its version after the deferred apply, counting a try per device and
        /// saving its state. Unlike DeferredApply, a cancellation seen at the top of the loop
        /// returns without throwing.
        /// </summary>
        private async Task DeferredAskVersion(IEnumerable<Device> devices, DeviceVersion firmwareVersion, CancellationToken token)
        {
            _logger.Info("Запрос версий после отложенного применения");
            foreach (var dev in devices)
            {
                try
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    dev.DeviceState.TriesToUpdate++;
                    await dev.AskVersionAfterApply(firmwareVersion, token);
                    await SaveFlashState(dev, token);
                }
                catch (Exception ex)
                {
                    _logger.Error($"{dev.Name} Ошибка запроса версии после применения -- {ex.Message}");
                    _logger.Trace(ex.GetExceptionDescription());
                    continue;
                }
            }
            token.ThrowIfCancellationRequested();
        }
    }
}
