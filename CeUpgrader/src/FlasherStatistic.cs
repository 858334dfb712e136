/*
 * Gathers per-session statistics from stored sessions and, once per UTC day, saves them through
 * the statistics provider. A timer checks every ten minutes whether the UTC date has passed the
 * last save, and the first check on a new day grabs and saves statistics for all sessions. Each
 * session's totals come from its device states. The per-day figures are the difference from the
 * last saved statistics for that session, so they cover the time since the previous save.
 * GrabGlobalStatistics sums the per-session values into one total.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader.Statistics;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrader
{
    [Serializable]
    public class FlasherStatistic
    {
        private ILogger _logger;
        private readonly Timer _statTimer;
        private SessionProvider _sessionProvider;
        private StatisticsProvider _statisticsProvider;
        /// <summary>
        /// MinValue makes the first timer tick after start-up always save.
        /// </summary>
        private DateTime LastDate = DateTime.MinValue;

        /// <summary>
        /// Timer callback, so it returns void and runs on a thread-pool thread.
        /// </summary>
        private async void CheckSaveDate(object state)
        {
            var utcNow = DateTime.UtcNow;
            if (utcNow.Date > LastDate.Date)
            {
                // LastDate is set to this UTC midnight before the awaits, so a tick that fires
                // while saving sees the day as done. Example: at 2:00 UTC, LastDate becomes that
                // day's midnight, later ticks that day skip, and the first tick of the next day saves.
                LastDate = new DateTime(utcNow.Year, utcNow.Month, utcNow.Day, 0, 0, 0, DateTimeKind.Utc);
                var stats = await GrabStatistics(CancellationToken.None);
                // If this save throws, LastDate already marks the day as done, so the next attempt
                // comes on the next UTC day.
                await _statisticsProvider.SaveStatistics(stats, CancellationToken.None);
            }
        }

        public FlasherStatistic(SessionProvider sessionProvider, StatisticsProvider statisticsProvider,
            ILogger logger)
        {
            _statisticsProvider = statisticsProvider;
            _sessionProvider = sessionProvider;
            _logger = logger;
            // Started here: first fires after one period, so the start-up's own database access
            // is not raced, then every 10 minutes.
            _statTimer = new Timer(CheckSaveDate, null, TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(10));
        }

        /// <summary>
        ///     Сбор статистики всех сессий
        /// </summary>
        /// <returns></returns>
        public async Task<IEnumerable<SessionStatistic>> GrabStatistics(CancellationToken token)
        {
            _logger.Info("Сбор статистики по всем сессиям");
            var sessions = await _sessionProvider.GetSessionModelsAsync(token);
            var statsList = new List<SessionStatistic>();
            // Sessions whose statistics fail are logged as warnings and left out, so the list can
            // be shorter than the number of sessions.
            foreach (var session in sessions)
            {
                var statResult = await GrabStatistics(session, token);
                if (statResult.IsFailure) _logger.Warning($"Ошибка сбора статистики {session.FirmwareName} [{session.Guid}]: {statResult.Error}");
                else statsList.Add(statResult.Value);
            }

            return statsList;
        }

        /// <summary>
        ///     Сбор статистики всех сессий общий
        /// </summary>
        /// <returns></returns>
        public async Task<GlobalStatistic> GrabGlobalStatistics(CancellationToken token)
        {
            // Date keeps the moment this object was created. Every other field is a sum; for
            // example, sessions with 10 and 5 devices give DeviceAll 15.
            var stat = await GrabStatistics(token);
            var globalStatistic = new GlobalStatistic();
            foreach (var sessionStatistic in stat)
            {
                globalStatistic.DeviceAll += sessionStatistic.DeviceAll;
                globalStatistic.UpdatedDevicesAll += sessionStatistic.UpdatedDevicesAll;
                globalStatistic.PacketsSendAll += sessionStatistic.PacketsSendAll;
                globalStatistic.PacketNoAskAll += sessionStatistic.PacketNoAskAll;
                globalStatistic.ErrorsAll += sessionStatistic.ErrorsAll;
                globalStatistic.EqualVersion += sessionStatistic.EqualVersion;
                globalStatistic.UpdatedDevicesByDay += sessionStatistic.UpdatedDevicesByDay;
                globalStatistic.PacketsSendByDay += sessionStatistic.PacketsSendByDay;
                globalStatistic.PacketsNoAckByDay += sessionStatistic.PacketsNoAckByDay;
            }

            return globalStatistic;
        }

        /// <summary>
        ///     Собрать статистику по отдельной сессии
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        public async Task<Result<SessionStatistic>> GrabStatistics(Guid sessionGuid, CancellationToken token)
        {
            _logger.Info($"Сбор статистики сессии [{sessionGuid}]");
            var sessionResult = await _sessionProvider.GetSessionModelAsync(sessionGuid, token);
            // An unknown or unreadable session returns the provider's error unchanged.
            if (sessionResult.IsFailure) return Result.Failure<SessionStatistic>(sessionResult.Error);
            var session = sessionResult.Value;

            return await GrabStatistics(session, token);
        }

        /// <summary>
        /// Every path returns success, because the SessionStatistic converts implicitly to a
        /// successful Result. A missing last statistics record only leaves the per-day fields at
        /// zero.
        /// </summary>
        private async Task<Result<SessionStatistic>> GrabStatistics(SessionStoreModel session, CancellationToken token)
        {
            var currentStat = new SessionStatistic(session);

            var lastStatResult = await _statisticsProvider.GetLastStatistics(session.Guid, token);
            if (lastStatResult.IsSuccess)
            {
                var lastStat = lastStatResult.Value;
                CalculatePerDayProps(currentStat, lastStat);
            }

            _logger.Info($"Статистика {session.FirmwareName} [{session.Guid}] собрана");
            return currentStat;
        }

        /// <summary>
        /// Each per-day value is current total minus saved total; for example, 55 updated now and
        /// 40 at the last save give UpdatedDevicesByDay 15. A value is negative if the current
        /// total is below the saved one.
        /// </summary>
        private void CalculatePerDayProps(GlobalStatistic currentStat, GlobalStatistic lastStat)
        {
            if (lastStat == null) return; // не считаем если статистика не сохранялась
            currentStat.UpdatedDevicesByDay = currentStat.UpdatedDevicesAll - lastStat.UpdatedDevicesAll;
            currentStat.PacketsSendByDay = currentStat.PacketsSendAll - lastStat.PacketsSendAll;
            currentStat.PacketsNoAckByDay = currentStat.PacketNoAskAll - lastStat.PacketNoAskAll;
        }
    }
}
