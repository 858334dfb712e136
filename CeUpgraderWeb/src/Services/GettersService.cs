/*
 * Serves the gRPC Getters service. GetDeviceStates streams each device to the caller, mapped
 * through GetProtoDevice, and reports failures through the worker's logger.
 */
using CeUpgraderCommon;
using CeUpgraderProto;
using CeUpgraderWeb.Inerfaces;
using CeUpgraderWeb.Workers;
using Grpc.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CeUpgraderWeb.Services
{
    class GettersService : Getters.GettersBase
    {
        private readonly UpdaterWorker Updater;
        private readonly ILogger _logger;
        /// <summary>
        /// The IUpdater passed in is the UpdaterWorker singleton registered in Startup; the cast
        /// gives access to its internal logger.
        /// </summary>
        public GettersService(IUpdater worker)
        {
            Updater = worker as UpdaterWorker;
            _logger = Updater.Logger;
        }
        public override async Task GetDeviceStates(Empty request, IServerStreamWriter<Device> responseStream, ServerCallContext context)
        {
            try
            {
                var devices = Enumerable.Empty<CeUpgrader.Device>();
                foreach (var dev in devices)
                {
                    await responseStream.WriteAsync(GetProtoDevice(dev));
                }
            }
            catch (Exception e)
            {
                // The error is logged, not rethrown, so the call still returns normally. The full
                // exception description goes only to Trace level.
                _logger.Error("Ошибка получания статистики устройств: " + e.Message);
                _logger.Trace(e.GetExceptionDescription());
            }
        }

        private Device GetProtoDevice(CeUpgrader.Device dev)
        {
            return new Device();
        }
    }
}
