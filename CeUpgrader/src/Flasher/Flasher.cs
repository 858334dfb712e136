using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Logger;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader.Storage;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;

namespace CeUpgrader.Flasher
{
    /// <summary>
    /// Starts and stops background flashing of sessions, keeping one cancellation source per active
    /// session.
    /// </summary>
    public class Flasher : IDisposable
    {
        private readonly DynamicLibStorage _dynamicLibStorage;
        private readonly LoggerFactory _loggerFactory;
        private readonly SessionProvider _sessionProvider;
        private readonly DevicesProvider _devicesProvider;
        private readonly ConnectionLibProvider _connectionLibProvider;

        private readonly ILogger _logger;

        private readonly Dictionary<Guid, CancellationTokenSource> _activeSessions = new Dictionary<Guid, CancellationTokenSource>();
        private readonly object _activeSessionsLock = new object();
        /// <summary>
        /// A copy of the keys taken under the lock, so it does not change while a caller enumerates it.
        /// </summary>
        public IEnumerable<Guid> ActiveSessions { get { lock (_activeSessionsLock) return _activeSessions.Keys.ToImmutableArray(); } }
        public bool IsActiveSession(Guid sessionGuid)
        {
            lock (_activeSessionsLock)
            {
                return _activeSessions.ContainsKey(sessionGuid);
            }
        }

        private bool TryAddActiveSession(Guid sessionGuid, CancellationTokenSource cts)
        {
            lock (_activeSessionsLock)
            {
                // TryAdd keeps the first source and gives false if the session is already present.
                return _activeSessions.TryAdd(sessionGuid, cts);
            }
        }

        private CancellationTokenSource? DropActiveSession(Guid sessionGuid, CancellationTokenSource? own = null)
        {
            lock (_activeSessionsLock)
            {
                // Given its own source, an ended run leaves the entry of a run started after it alone.
                if (own != null && _activeSessions.GetValueOrDefault(sessionGuid) != own) return null;
                // Removing also hands back the source, so only one caller gets to cancel it.
                _activeSessions.Remove(sessionGuid, out CancellationTokenSource? cts);
                return cts;
            }
        }

        public Flasher( SessionProvider sessionProvider, DevicesProvider devicesProvider, ConnectionLibProvider connectionLibProvider, DynamicLibStorage dynamicLibStorage, LoggerFactory loggerFactory, ILogger logger)
        {
            _dynamicLibStorage = dynamicLibStorage;
            _loggerFactory = loggerFactory;

            _sessionProvider = sessionProvider;
            _devicesProvider = devicesProvider;
            
           _connectionLibProvider = connectionLibProvider;
            _logger = logger;
            
            _logger.Info($"Создали объект прошивальщика");
            
        }

        /// <summary>
        /// Returns once the background flash has started; it runs until finished or stopped through
        /// StopFlash.
        /// </summary>
        public async Task<Result<Session>> StartFlash(Guid sessionGuid, CancellationToken token)
        {
            if (IsActiveSession(sessionGuid))
            {
                return Result.Failure<Session>("Сессия уже активна");
            }

            var result = await _sessionProvider.GetSessionAsync(sessionGuid, token);
            if (result.IsFailure)
            {
                return Result.Failure<Session>(result.Error);
            }

            var session = result.Value;
            
            // A session without devices is refused before any background work starts.
            if( session.Devices.Count < 1 )
            {
                return  Result.Failure<Session>( "в сессии нет устройств" );
            }
            
            var cts = new CancellationTokenSource();
            // Registered before the task is started, so a very fast task cannot end first and
            // leave the entry behind; of two starts at once, only the one registered first runs.
            if (!TryAddActiveSession(sessionGuid, cts))
            {
                return Result.Failure<Session>("Сессия уже активна");
            }
            #pragma warning disable 4014
            // Runs without being awaited; on completion, including failure or cancel, the session
            // is removed from the active set unless a new run has taken its place.
            StartFlash(session, cts.Token).ContinueWith(t => DropActiveSession(sessionGuid, cts));
            #pragma warning restore 4014
            
            return Result.Success(session);
        }

        public Result StopFlash(Guid sessionGuid)
        {
            // Removal and cancellation together make a second stop report the session as not
            // active.
            CancellationTokenSource? cts = DropActiveSession(sessionGuid);
            if (cts == null)
            {
                return Result.Failure($"сессия {sessionGuid} не активна");
            }
            cts.Cancel();
            return Result.Success();
        }

        
        private Task StartFlash(Session session, CancellationToken token)
        {
            var sessionFlasher = new SessionFlasher(session, _connectionLibProvider, _devicesProvider, _dynamicLibStorage, _loggerFactory);

            return sessionFlasher.StartFlash(token);
        }

        public void Dispose()
        {
            GC.Collect();
        }
    }
}
