/*
 * Reads and appends session statistics rows, each call in its own short-lived context.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.SaveLoadProviders.DB;
using CeUpgrader.Statistics;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using Microsoft.EntityFrameworkCore;

namespace CeUpgrader.SaveLoadProviders
{
    public class StatisticsProvider : DBProvider
    {
        public StatisticsProvider(ILogger logger) : base(logger)
        { }

        public async Task<Result<SessionStatistic>> GetLastStatistics(System.Guid sessionGuid, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            // Sorts by Date ascending and takes the last, so the newest row; no rows gives a
            // failure rather than null.
            var lastStat = await dbContext.Statistics.Where(s => s.SessionGuid == sessionGuid).OrderBy(s => s.Date).LastOrDefaultAsync(token);
            if(lastStat == null)
                return Result.Failure<SessionStatistic>($"Нет записей статистики для [{sessionGuid}]");

            return lastStat;
        }

        public async Task<Result<SessionStatistic>> SaveStatistic(SessionStatistic statistic, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            {
                // The braces only scope the block; the context is disposed when the method
                // returns.
                dbContext.Statistics.Add(statistic);
                await dbContext.SaveChangesAsync(token);
            }

            return statistic;
        }

        /// <summary>
        /// The sequence is enumerated twice, by AddRangeAsync and ToList. The returned list holds
        /// the saved entities only if it yields the same objects both times.
        /// </summary>
        public async Task<Result<IEnumerable<SessionStatistic>>> SaveStatistics(IEnumerable<SessionStatistic> statistics, CancellationToken token)
        {
            using (var dbContext = GetDBContext())
            {
                await dbContext.Statistics.AddRangeAsync(statistics, token);
                await dbContext.SaveChangesAsync(token);
            }

            return statistics.ToList();
        }
    }
}
