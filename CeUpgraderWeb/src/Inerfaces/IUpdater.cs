/*
 * Declares the service that starts and stops update sessions by Guid. It also lists firmware
 * containers, loaded device and channel libraries, and the settings each library requires.
 * Starting a session is asynchronous and cancellable, while stopping one returns its Result at
 * once.
 */
using CeUpgrader.Models;
using CSharpFunctionalExtensions;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CeUpgraderWeb.Inerfaces
{
    /// <summary>
    /// Запуск и остановка сессий, списки контейнеров и загруженных библиотек
    /// </summary>
    public interface IUpdater
    {
        Task AutoStartSessions(CancellationToken token);
        Task<Result<SessionStoreModel>> StartSession(Guid sessionGuid, CancellationToken token);
        Result StopSession(Guid sessionGuid);
        IEnumerable<string> GetContainers();
        IEnumerable<string> GetAvaliableDevLibs();
        IEnumerable<string> GetAvaliableConLibs();
        IDictionary<string, IDictionary<string, object>> GetRequiredSettings();
    }
}
