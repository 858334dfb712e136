/*
 * Base for database providers: opens a new DataContext on each call and loads a session together
 * with its settings and device states.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Models;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using Microsoft.EntityFrameworkCore;

namespace CeUpgrader.SaveLoadProviders.DB
{
    public class DBProvider
    {
        protected readonly ILogger _logger;

        public DBProvider(ILogger logger)
        {
            _logger = logger;
        }

        protected DataContext GetDBContext()
        {
            // The measured time includes the DataContext constructor, which runs EnsureCreated.
            var timer = Stopwatch.StartNew();
            var context = new DataContext();
            timer.Stop();
            _logger.Debug($"Connect to DB: {timer.Elapsed}");
            // The caller owns the returned context and its lifetime.
            return context;
        }
        
        protected async Task<Result<SessionStoreModel>> GetSessionModelAsync(Guid sessionGuid, bool needTrack, DataContext dbContext, CancellationToken token)
        {
            // Tracking lets changes to the loaded entities be saved through the same context;
            // NoTracking suits loads that are only read.
            QueryTrackingBehavior behavior =
                needTrack ? QueryTrackingBehavior.TrackAll : QueryTrackingBehavior.NoTracking;
            var sessionStore = await dbContext.Sessions.Include(s => s.SessionSettings )
                .Include(s => s.DeviceStates)
                .AsTracking(behavior)
                .FirstOrDefaultAsync(s => s.Guid == sessionGuid, token);

            // A Guid with no match gives a failure that names the session; a found row converts
            // implicitly to a success result.
            if (sessionStore == null)
            {
                return Result.Failure<SessionStoreModel>($"сессия [{sessionGuid}] не найдена");
            }

            return sessionStore;
        }
    }
}
