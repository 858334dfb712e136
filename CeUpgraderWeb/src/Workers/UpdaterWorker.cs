/*
 * Wraps one Main instance for the web layer. The constructor takes the logger, session provider
 * and flasher from it and, in the background, tries to start each stored session marked for
 * auto-start. StartSession and StopSession delegate to the flasher and turn failures into logged
 * Result errors, while the listing methods forward to Main's container and dynamic library
 * storage.
 */
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader.Storage;
using CeUpgraderCommon;
using CeUpgraderWeb.Inerfaces;
using CSharpFunctionalExtensions;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgraderWeb.Workers
{
    public class UpdaterWorker : IUpdater
    {
        internal Main UpgraderMain;
        private SessionProvider _sessionProvider;
        internal readonly CeUpgrader.Flasher.Flasher Flasher;
        internal ILogger Logger { get; private set; }

        public UpdaterWorker()
        {
            //Initialize logger
            UpgraderMain = new Main();
            // Created from Main's logger factory under the name Web; GettersService and Startup
            // log through this same logger.
            Logger = UpgraderMain.LoggerFactory.CreateLogger("Web");
            var upgraderVersion = Assembly.GetEntryAssembly().GetAssemblyVersion();
            Logger.Info("Версия CeUpgraderWeb: " + upgraderVersion);
            _sessionProvider = UpgraderMain.SessionProvider;
            
            Flasher = UpgraderMain.Flasher;
            
            // Not awaited: the constructor returns while sessions are still being loaded; a failure
            // there is logged.
            AutoStartSessions(CancellationToken.None).ContinueWith(t => Logger.UnexpectedError(t.Exception.InnerException),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Reads the stored session models and starts each one whose settings set AutoStart.
        /// </summary>
        public async Task AutoStartSessions(CancellationToken token)
        {
            IEnumerable<SessionStoreModel> models = await _sessionProvider.GetSessionModelsAsync(token);
            foreach (var session in models)
            {
                if (session.SessionSettings.AutoStart)
                {
                    // Not awaited, so the loop moves on while each start runs. Its Result is not
                    // checked here, though StartSession logs its own exceptions.
                    StartSession(session.Guid, token);
                }
            }
        }

        /// <summary>
        /// A session the flasher already reports active gets a failure instead of a second start.
        /// Exceptions become a logged failure carrying the session Guid.
        /// </summary>
        public async Task<Result<SessionStoreModel>> StartSession(Guid sessionGuid, CancellationToken token)
        {
            try
            {
                var flasher = UpgraderMain.Flasher;


                if (flasher.IsActiveSession(sessionGuid))
                    return Result.Failure<SessionStoreModel>($"Сессия {sessionGuid} уже запущена");

                var startResult = await flasher.StartFlash(sessionGuid, token);
                if (startResult.IsFailure)
                    return Result.Failure<SessionStoreModel>(startResult.Error);

                Session session = startResult.Value;
                return new SessionStoreModel(session);
            }
            catch (Exception e)
            {
                var error = $"Ошибка запуска сессии {sessionGuid}: {e.Message}";
                Logger.Error(error, e);
                return Result.Failure<SessionStoreModel>(error);
            }
        }
        /// <summary>
        /// Failures from StopFlash are logged and returned with the session Guid prefixed. An
        /// exception from StopFlash is not caught here.
        /// </summary>
        public Result StopSession(Guid sessionGuid)
        {
            var result = UpgraderMain.Flasher.StopFlash(sessionGuid);
            if (result.IsFailure)
            {
                var error = $"Ошибка остановки сессии {sessionGuid}: {result.Error}";
                Logger.Error(error);
                return Result.Failure(error);
            }
            return Result.Success();
        }
        /// <summary>
        /// These members only forward to Main and its dynamic library storage.
        /// </summary>
        public IEnumerable<string> GetContainers()
        {
            return UpgraderMain.LoadContainerNamesCollection();
        }
        public IEnumerable<string> GetAvaliableDevLibs() => UpgraderMain.DynamicLibStorage.DeviceFactory.GetLoadedLibsNames();
        public IEnumerable<string> GetAvaliableConLibs() => UpgraderMain.DynamicLibStorage.ConnectionFactory.GetLoadedLibsNames();
        public IDictionary<string, IDictionary<string, object>> GetRequiredSettings() => UpgraderMain.DynamicLibStorage.GetRequiredSettings();
    }
}
