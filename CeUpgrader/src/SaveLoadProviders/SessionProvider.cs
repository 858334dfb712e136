/*
 * Creates, stores, loads and resets upgrade sessions, each pairing a firmware container read from
 * disk with library-specific protocol settings. Container loading goes through LoadFirmware, which
 * keeps names inside the containers folder, and SettingsProvider then supplies default or
 * deserialized settings for the firmware's library name. Every database method opens its own
 * context and disposes it before returning, so returned entities are no longer tracked.
 * ChangeContainerAsync saves first and then calls DropProgress, which resets device progress and
 * deletes statistics in a separate context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders.DB;
using CeUpgrader.Storage;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using Microsoft.EntityFrameworkCore;

namespace CeUpgrader.SaveLoadProviders
{
    public class SessionProvider : DBProvider
    {
        private readonly SettingsProvider _settingsProvider;

        public SessionProvider(SettingsProvider settingsProvider, ILogger logger) : base(logger)
        {
            _settingsProvider = settingsProvider;
        }

        /// <summary>
        /// Builds an unsaved session, failing if the container cannot be loaded or the library has
        /// no settings type. Default settings are chosen by firmware.Name, the library name read
        /// from the container, not by containerName. AddSessionAsync persists the session.
        /// </summary>
        public Result<Session> CreateSession(string sessionName, string containerName)
        {
            var firmwareLoadResult = LoadFirmware(containerName);
            if (firmwareLoadResult.IsFailure)
                return Result.Failure<Session>(firmwareLoadResult.Error);

            var firmware = firmwareLoadResult.Value;
            var defaultSettingsResult = _settingsProvider.CreateDefaultSettings(firmware.Name);
            if (defaultSettingsResult.IsFailure)
                return Result.Failure<Session>(defaultSettingsResult.Error);
            
            var defaultSettings = defaultSettingsResult.Value;

            return new Session(sessionName, firmware, defaultSettings);
        }
        
        private Result<FirmwareContainer> LoadFirmware(string containerName)
        {
            // Turns the containers folder into an absolute path with no trailing separator, using
            // the working directory when the configured path is null or empty, so the prefix check
            // compares like with like.
            var containersFolder = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(
                string.IsNullOrEmpty(DirectoryPaths.ContainersFolderPath) ? "." : DirectoryPaths.ContainersFolderPath));
            var firmwarePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(containersFolder, containerName));
            // Rejects names that resolve outside the folder, ignoring case. With folder
            // C:\Data\Containers, "..\other" resolves to C:\Data\other and fails. A rooted name
            // replaces the folder in Path.Combine and fails unless it lies inside. An empty name
            // resolves to the folder itself, which lacks the trailing separator, and also fails.
            if (!firmwarePath.StartsWith(containersFolder + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                var pathError = $"Недопустимое имя контейнера: {containerName}";
                _logger.Error($"Ошибка загрузки контейнера: {pathError}");
                return Result.Failure<FirmwareContainer>(pathError);
            }

            _logger.Info($"Загрузка контейнера {containerName}");

            var result = FirmwareContainer.LoadFirmware(firmwarePath);
            if (result.IsFailure)
            {
                var error = result.Error;
                _logger.Error($"Ошибка загрузки контейнера: {error.Message}");
                return Result.Failure<FirmwareContainer>(error.Message);
            }

            var firmware = result.Value;
            _logger.Info($"Контейнер {containerName} загружен");
            _logger.Info("#############################################");
            _logger.Info($"Имя библиотеки устройства: {firmware.Name}");
            _logger.Info($"Версия: {firmware.Version}");
            _logger.Info($"Автор: {firmware.Author}");
            _logger.Info($"Дата создания: {firmware.CreationDate}");
            _logger.Info("#############################################");

            return firmware;
        }

        /// <summary>
        /// Any exception, cancellation included, is logged and returned as a failure instead of
        /// being thrown.
        /// </summary>
        public async Task<Result<Session>> AddSessionAsync(Session session, CancellationToken token)
        {
            try
            {
                using (var dbContext = GetDBContext())
                {
                    var sessionModel = new SessionStoreModel(session);

                    // Сохранить в базу
                    await dbContext.Sessions.AddAsync(sessionModel, token);
                    await dbContext.SaveChangesAsync(token);

                    // Copies the stored row's Guid back onto the session so lookups by Guid find
                    // it.
                    session.Guid = sessionModel.Guid;

                    return session;
                }
            }
            catch (Exception ex)
            {
                var errText = $"Ошибка добавления сессии {session.Name} [{session.Guid}]";
                _logger.Error(errText, ex);
                return Result.Failure<Session>(errText);
            }
        }

        /// <summary>
        /// Loads all rows with device states and session settings into a list before the context is
        /// disposed, since streaming them after return would read a disposed context. The token is
        /// checked between rows and throws rather than returning a failure. An empty table gives an
        /// empty list.
        /// </summary>
        public async Task<IEnumerable<SessionStoreModel>> GetSessionModelsAsync(CancellationToken token)
        {
            using var dbContext = GetDBContext();
            var sessionEnum = dbContext.Sessions
                            .Include(s => s.DeviceStates)
                            .Include(s => s.SessionSettings)
                            .AsAsyncEnumerable();

            var result = new List<SessionStoreModel>();
            await foreach (var session in sessionEnum)
            {
                token.ThrowIfCancellationRequested();
                result.Add(session);
            }

            return result;
        }

        /// <summary>
        /// Passes false, as the read-only paths here do; methods that modify and save the model
        /// pass true.
        /// </summary>
        public async Task<Result<SessionStoreModel>> GetSessionModelAsync(Guid sessionGuid, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            return await GetSessionModelAsync(sessionGuid, false, dbContext, token);
        }

        /// <summary>
        /// Rebuilds a live session from a stored row. FirmwareName serves as the container file
        /// name. Settings are deserialized for the loaded firmware's Name, not the stored
        /// DeviceLibName. Device states are appended to Devices.
        /// </summary>
        internal Result<Session> ConstructSession(SessionStoreModel storeModel)
        {
            var firmwareLoadResult = LoadFirmware(storeModel.FirmwareName);
            if (firmwareLoadResult.IsFailure)
                return Result.Failure<Session>(firmwareLoadResult.Error);

            var firmware = firmwareLoadResult.Value;
            var deserializedResult = _settingsProvider.DeserializeSettings(firmware.Name, storeModel.ProtocolSettings);
            if (deserializedResult.IsFailure)
                return Result.Failure<Session>(deserializedResult.Error);

            var settings = deserializedResult.Value;

            var session = new Session(storeModel.Name, firmware, settings)
            {
                Guid = storeModel.Guid,
                Settings = storeModel.SessionSettings
            };
            session.Devices.AddRange(storeModel.DeviceStates) ;

            return session;
        }
        
        internal async Task<Result<Session>> GetSessionAsync(Guid sessionGuid, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            return await GetSessionAsync(sessionGuid, dbContext, token);
        }

        private async Task<Result<Session>> GetSessionAsync(Guid sessionGuid, DataContext dbContext, CancellationToken token)
        {
            var sessionStoreModelResult = await GetSessionModelAsync(sessionGuid, false, dbContext, token);
            if (sessionStoreModelResult.IsFailure)
            {
                var error = sessionStoreModelResult.Error;
                // Only lookup failures are logged here; ConstructSession failures are returned
                // unchanged.
                _logger.Error(error);
                return Result.Failure<Session>(error);
            }

            return ConstructSession(sessionStoreModelResult.Value);
        }

        /// <summary>
        /// The container and default settings are obtained before anything is saved, so if either
        /// fails, the modified entity is discarded with the context and the stored row stays
        /// unchanged.
        /// </summary>
        public async Task<Result<SessionStoreModel>> ChangeContainerAsync(Guid sessionGuid, string containerName, CancellationToken token)
        {
            using var dbContext = GetDBContext();

            // Получаем модель сессии
            var sessionStoreModelResult = await GetSessionModelAsync(sessionGuid, true, dbContext, token);
            if (sessionStoreModelResult.IsFailure)
                return Result.Failure<SessionStoreModel>(sessionStoreModelResult.Error);

            // Загружаем контейнер
            var firmwareLoadResult = LoadFirmware(containerName);
            if (firmwareLoadResult.IsFailure)
                return Result.Failure<SessionStoreModel>(firmwareLoadResult.Error);

            var firmware = firmwareLoadResult.Value;

            var sessionStoreModel = sessionStoreModelResult.Value;

            // FirmwareName gets JsonFirmwareName, which ConstructSession later passes to
            // LoadFirmware. DeviceLibName gets the library name used to resolve the settings type.
            sessionStoreModel.FirmwareName = firmware.JsonFirmwareName;
            sessionStoreModel.DeviceLibName = firmware.Name; // Изменяем Id прошивки
            
            // Настройки по умолчанию
            var defaultSettingsResult = _settingsProvider.CreateDefaultSettings(sessionStoreModel.DeviceLibName);
            if (defaultSettingsResult.IsFailure)
                return Result.Failure<SessionStoreModel>(defaultSettingsResult.Error);
            
            var defaultSettings = defaultSettingsResult.Value;
            sessionStoreModel.ProtocolSettings = SettingsProvider.SerializeSettings(defaultSettings);

            await dbContext.SaveChangesAsync(token);

            // Сброс прогресса
            await DropProgress(sessionGuid, token);

            return sessionStoreModel;
        }

        public async Task<Result> RemoveSessionAsync(Guid sessionGuid, CancellationToken token)
        {
            using var dbContext = GetDBContext();

            var sessionStoreModelResult = await GetSessionModelAsync(sessionGuid, true, dbContext, token);
            if (sessionStoreModelResult.IsFailure)
                return Result.Failure(sessionStoreModelResult.Error);

            var sessionStoreModel = sessionStoreModelResult.Value;

            dbContext.Sessions.Remove(sessionStoreModel);

            await dbContext.SaveChangesAsync(token);
            return Result.Success();
        }
        
        /// <summary>
        /// Clears each device's run state but keeps its identity and configuration. It also deletes
        /// the session's statistics, both in one save.
        /// </summary>
        public async Task<Result<SessionStoreModel>> DropProgress(Guid sessionGuid, CancellationToken token)
        {
            using var dbContext = GetDBContext();

            var sessionStoreModelResult = await GetSessionModelAsync(sessionGuid, true, dbContext, token);
            if (sessionStoreModelResult.IsFailure)
                return Result.Failure<SessionStoreModel>(sessionStoreModelResult.Error);

            var sessionStoreModel = sessionStoreModelResult.Value;

            // One blank DeviceState is reused as a template. For each device it takes that
            // device's identity and configuration fields, and SetValues then copies all of its
            // scalar properties onto the tracked row. Any property not copied here reverts to its
            // default, which clears progress.
            var emptyDeviceState = new DeviceState();
            foreach(var deviceState in sessionStoreModel.DeviceStates)
            {
                emptyDeviceState.Guid = deviceState.Guid;
                emptyDeviceState.Name = deviceState.Name;
                emptyDeviceState.Settings = deviceState.Settings;
                emptyDeviceState.ConnectionSettingId = deviceState.ConnectionSettingId;
                emptyDeviceState.IsIECDirectAccess = deviceState.IsIECDirectAccess;
                emptyDeviceState.DeviceCreateDateTime = deviceState.DeviceCreateDateTime;

                var entry = dbContext.Entry(deviceState);
                entry.CurrentValues.SetValues(emptyDeviceState);
                // SetValues copies only scalar properties, so CurrentAction is replaced
                // separately.
                entry.Entity.CurrentAction = new CurrentAction();
            }

            // A tracked query, so RemoveRange marks each matching row for deletion; no rows means
            // nothing is deleted.
            var stats = dbContext.Statistics.AsTracking().Where(s => s.SessionGuid == sessionGuid);
            dbContext.Statistics.RemoveRange(stats);

            await dbContext.SaveChangesAsync(token);

            return sessionStoreModel;
        }
    }
}
