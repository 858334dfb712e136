/*
 * Reads and writes device state rows for upgrade sessions, and each method opens and disposes its
 * own database context. Lookups go by device Guid. Adding and removing go through the session's
 * DeviceStates collection, which is fetched by GetSessionModelAsync with tracking requested so
 * that collection changes are saved. Not-found cases are logged as errors and returned as failed
 * Results instead of throwing.
 */
using CeUpgraderCommon;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders.DB;
using CSharpFunctionalExtensions;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgrader.SaveLoadProviders
{
    public class DevicesProvider : DBProvider
    {
        public DevicesProvider(ILogger logger) : base(logger)
        {
        }

        public async Task<Result<DeviceState>> GetDeviceAsync(Guid deviceGuid, CancellationToken token)
        {
            using var dbContext = GetDBContext();

            var device = await dbContext.DeviceStates.FirstOrDefaultAsync(d => d.Guid == deviceGuid, token);

            if (device == null)
            {
                var msg = $"Устройство [{deviceGuid}] не найдено";
                _logger.Error(msg);
                return Result.Failure<DeviceState>(msg);
            }

            return device;
        }
        public async Task<Result<IEnumerable<DeviceState>>> AddDevicesAsync(Guid sessionGuid, IEnumerable<DeviceState> newDevices, CancellationToken token)
        {

            using var dbContext = GetDBContext();

            var findSessionResult = await GetSessionModelAsync(sessionGuid, needTrack: true, dbContext, token);

            if (findSessionResult.IsFailure)
            {
                var msg = "Ошибка добавления устройства: " + findSessionResult.Error;
                _logger.Error(msg);
                return Result.Failure<IEnumerable<DeviceState>>(msg);
            }

            var sessionModel = findSessionResult.Value;

            var addedDevices = new List<DeviceState>();

            var currentDate = DateTime.UtcNow;

            int i = 0;

            foreach (var deviceState in newDevices)
            {
                // All devices in one call share one base time, each offset by its position in
                // milliseconds, so they keep distinct and ordered creation times: three devices at
                // time T get T, T+1 ms and T+2 ms.
                deviceState.DeviceCreateDateTime = currentDate.AddMilliseconds(i);
                i++;
                sessionModel.DeviceStates.Add(deviceState);
                addedDevices.Add(deviceState);
            }

            // An empty input adds nothing and returns an empty list.
            await dbContext.SaveChangesAsync(token);

            return addedDevices;
        }
        /// <summary>
        /// The entity is loaded with tracking so that SaveChanges sees the edits. SetValues copies
        /// onto it each DTO property whose name matches an entity property, and the updated tracked
        /// entity is returned.
        /// </summary>
        public async Task<Result<DeviceState>> PutDeviceAsync(DeviceInfoDTO deviceInfoDTO, CancellationToken token)
        {

            using var dbContext = GetDBContext();

            var deviceModel = await dbContext.DeviceStates.AsTracking().FirstOrDefaultAsync(d => d.Guid == deviceInfoDTO.Guid, token);

            if (deviceModel == null)
            {
                var msg = $"Ошибка сохранения устройства: {deviceInfoDTO.Name} ({deviceInfoDTO.Guid}) не найдено";
                _logger.Error(msg);
                return Result.Failure<DeviceState>(msg);
            }

            var entry = dbContext.Entry(deviceModel);
            entry.CurrentValues.SetValues(deviceInfoDTO);

            await dbContext.SaveChangesAsync(token);

            return entry.Entity;
        }
        /// <summary>
        /// Unlike the DTO overload, this returns the caller's object rather than the tracked
        /// entity.
        /// </summary>
        public async Task<Result<DeviceState>> PutDeviceAsync(DeviceState deviceState, CancellationToken token)
        {
            using var dbContext = GetDBContext();

            var deviceModel = await dbContext.DeviceStates.AsTracking().FirstOrDefaultAsync(d => d.Guid == deviceState.Guid, token);

            if (deviceModel == null)
            {
                var msg = $"Ошибка сохранения устройства: {deviceState.Name} не найдено";
                _logger.Error(msg);
                return Result.Failure<DeviceState>(msg);
            }

            var entry = dbContext.Entry(deviceModel);

            entry.CurrentValues.SetValues(deviceState);
            // SetValues copies only scalar property values, not navigations, so CurrentAction is
            // assigned on the tracked entity directly and is carried either way.
            entry.Entity.CurrentAction = deviceState.CurrentAction;

            await dbContext.SaveChangesAsync(token);

            return deviceState;
        }

        /// <summary>
        /// Guids not found in the session's collection are skipped without error. The matches are
        /// removed from the collection, and the changes are saved once at the end.
        /// </summary>
        public async Task<Result> RemoveDevicesAsync(Guid sessionGuid, IEnumerable<Guid> deviceGuids, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            var findSessionResult = await GetSessionModelAsync(sessionGuid, needTrack: true, dbContext, token);

            if (findSessionResult.IsFailure)
            {
                var msg = "Ошибка добавления устройства: " + findSessionResult.Error;
                _logger.Error(msg);
                return Result.Failure(msg);
            }

            var sessionModel = findSessionResult.Value;

            foreach (var deviceGuid in deviceGuids)
            {
                var deviceState = sessionModel.DeviceStates.FirstOrDefault(d => d.Guid == deviceGuid);
                if (deviceState != null)
                    sessionModel.DeviceStates.Remove(deviceState);
            }

            await dbContext.SaveChangesAsync(token);

            return Result.Success();
        }
    }
}
