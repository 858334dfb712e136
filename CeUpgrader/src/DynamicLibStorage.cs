/*
 * Holds the loaders for connection, device and additional libraries, which all share one logger
 * created from the given factory. LoadDynamicLibs runs the loaders in a fixed order: additional
 * libraries first, then connection libraries, then device libraries. GetRequiredSettings works
 * only with the names the loaders report as loaded. For each library it creates a throwaway
 * instance with the stub logger and asks that instance which settings it requires. Device
 * libraries are created against a stub connection, because only their settings list is needed.
 */
using CeUpgrader.DynamicLoad;
using CeUpgrader.Logger;
using CeUpgraderCommon;
using System.Collections.Generic;

namespace CeUpgrader
{
    public class DynamicLibStorage
    {
        private readonly ILogger _logger;
        private readonly LoggerFactory _loggerFactory;

        public ConnectionLoader ConnectionFactory { get; }
        public DeviceLoader DeviceFactory { get; }
        public AdditionalLibLoading AdditionalLibs { get; }

        public DynamicLibStorage(LoggerFactory loggerFactory)
        {
            _loggerFactory = loggerFactory;
            _logger = loggerFactory.CreateLogger(string.Empty);
            ConnectionFactory = new ConnectionLoader(loggerFactory, _logger);
            DeviceFactory = new DeviceLoader(loggerFactory, _logger);
            AdditionalLibs = new AdditionalLibLoading(_logger);
        }

        /// <summary>
        /// Keys are library names, and connection and device names share one dictionary.
        /// Dictionary.Add throws ArgumentException if a device library has the same name as a
        /// connection library.
        /// </summary>
        public Dictionary<string, IDictionary<string, object>> GetRequiredSettings()
        {
            var requiredSettings = new Dictionary<string, IDictionary<string, object>>();
            foreach (var connLibName in ConnectionFactory.GetLoadedLibsNames())
            {
                var connectionResult = ConnectionFactory.CreateConnection(connLibName, _loggerFactory.StubLogger);
                // A library that fails to instantiate is logged and skipped, so the others still
                // contribute their settings.
                if (connectionResult.IsFailure)
                {
                    _logger.Error(connectionResult.Error);
                    continue;
                }
                requiredSettings.Add(connLibName, connectionResult.Value.RequiredSettings());
            }
            foreach (var devLibName in DeviceFactory.GetLoadedLibsNames())
            {
                var deviceLibResult = DeviceFactory.CreateDeviceLib(devLibName, Extensions.ConnectionLibStub, _loggerFactory.StubLogger);
                if (deviceLibResult.IsFailure)
                {
                    _logger.Error(deviceLibResult.Error);
                    continue;
                }
                var deviceLib = deviceLibResult.Value;
                requiredSettings.Add(devLibName, deviceLib.RequiredSettings());
            }
            return requiredSettings;

        }
        public void LoadDynamicLibs()
        {
            _logger.Info("===========================================");
            _logger.Info("Загрузка библиотек");
            _logger.Info("===========================================");
            // Each loader's output in the log is separated by a line of "=" characters.
            AdditionalLibs.LoadAdditionalLibraries();
            _logger.Info("===========================================");
            ConnectionFactory.LoadConnectionLibraries();
            _logger.Info("===========================================");
            DeviceFactory.LoadDeviceLibraries();
            _logger.Info("===========================================");
        }
    }
}
