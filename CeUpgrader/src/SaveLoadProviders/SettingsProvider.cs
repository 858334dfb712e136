/*
 * Converts a session's protocol settings between the JSON text stored on its row and the
 * ProtocolSettings subtype a device library declares, looking that type up by library name through
 * DeviceFactory. The Put methods load the session with tracking, pass its settings through
 * DeserializeSettings and SerializeSettings, and save in the same context. The JSON carries no
 * type names, so reading it back depends on the library name given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders.DB;
using CeUpgraderCommon;
using CSharpFunctionalExtensions;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace CeUpgrader.SaveLoadProviders
{
    public class SettingsProvider : DBProvider
    {
        private readonly DynamicLibStorage _dynamicLibStorage;

        public SettingsProvider(DynamicLibStorage dynamicLibStorage, ILogger logger) : base(logger)
        {
            _dynamicLibStorage = dynamicLibStorage;
        }

        /// <summary>
        /// Merges values into the stored settings: deserializes the current JSON, lets
        /// FillProperties apply the dictionary, and stores the re-serialized result.
        /// Deserialization failures are returned without logging, and the save is synchronous, so
        /// the token is not used for it.
        /// </summary>
        public async Task<Result<ProtocolSettings>> PutProtocolSettingsAsync(Guid sessionGuid, Dictionary<string, object> settingsDictionary, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            var sessionModelResult = await GetSessionModelAsync(sessionGuid, true, dbContext, token);
            if (sessionModelResult.IsFailure)
            {
                var error = $"Ошибка изменения настроек протокола: {sessionModelResult.Error}";
                _logger.Error(error);
                return Result.Failure<ProtocolSettings>(error);
            }

            var sessionModel = sessionModelResult.Value;

            // Десериализуем
            var settingsResult = DeserializeSettings(sessionModel.DeviceLibName, sessionModel.ProtocolSettings);
            if (settingsResult.IsFailure)
                return settingsResult;


            var settings = settingsResult.Value;

            // Заполняем
            settings.FillProperties(settingsDictionary, null);

            // Сериализуем обратно
            sessionModel.ProtocolSettings = SerializeSettings(settings);

            dbContext.SaveChanges();

            return settings;
        }
        
        /// <summary>
        /// Round-trips jsonSettings through the library's type, so malformed JSON is rejected
        /// before saving and the re-serialized form is stored. Members the type lacks are dropped,
        /// since Newtonsoft ignores unknown members by default.
        /// </summary>
        public async Task<Result<ProtocolSettings>> PutProtocolSettingsAsync(Guid sessionGuid, string jsonSettings, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            var sessionModelResult = await GetSessionModelAsync(sessionGuid, true, dbContext, token);
            if (sessionModelResult.IsFailure)
            {
                var error = $"Ошибка изменения настроек протокола: {sessionModelResult.Error}";
                _logger.Error(error);
                return Result.Failure<ProtocolSettings>(error);
            }

            var sessionModel = sessionModelResult.Value;

            // Десериализуем
            var settingsResult = DeserializeSettings(sessionModel.DeviceLibName, jsonSettings);
            if (settingsResult.IsFailure)
                return settingsResult;

            var settings = settingsResult.Value;

            // Сериализуем обратно
            sessionModel.ProtocolSettings = SerializeSettings(settings);

            await dbContext.SaveChangesAsync(token);

            return settings;
        }

        public async Task<Result<SessionSettings>> PutSessionSettingsAsync(SessionSettingsDTO settings, CancellationToken token)
        {
            using var dbContext = GetDBContext();
            var dbSettings = await dbContext.SessionOptions.AsTracking().FirstOrDefaultAsync(s => s.Guid == settings.Guid);
            if(dbSettings == null)
            {
                var error = "Ошибка изменения настроек сессии: настройки не найдены";
                _logger.Error(error);
                return Result.Failure<SessionSettings>(error);
            }

            var entry = dbContext.Entry(dbSettings);
            // Copies each DTO property whose name matches a property of the tracked entity; a
            // missing row gives a logged failure.
            entry.CurrentValues.SetValues(settings);

            await dbContext.SaveChangesAsync(token);

            return entry.Entity;
        }

        public Result<ProtocolSettings> CreateDefaultSettings(string libName)
        {
            // Получить тип настроек библиотеки
            var libSettingsTypeResult = _dynamicLibStorage.DeviceFactory.GetLibSettingsType(libName);
            if (libSettingsTypeResult.IsFailure)
                return Result.Failure<ProtocolSettings>(libSettingsTypeResult.Error);

            var libSettingsType = libSettingsTypeResult.Value;
            // The settings type needs a public parameterless constructor; the result holds that
            // constructor's defaults.
            return (ProtocolSettings)Activator.CreateInstance(libSettingsType);
        }

        public static string SerializeSettings(ProtocolSettings settings)
        {
            var settingsType = settings.GetType();
            // Serializes as the runtime subtype so the library's own properties are written, and
            // DeserializeSettings reads them back with the same type.
            return JsonConvert.SerializeObject(settings, settingsType, new JsonSerializerSettings());
        }

        public Result<ProtocolSettings> DeserializeSettings(string libName, string jsonSettings)
        {
            // Получить тип настроек библиотеки
            var libSettingsTypeResult = _dynamicLibStorage.DeviceFactory.GetLibSettingsType(libName);
            if (libSettingsTypeResult.IsFailure)
                return Result.Failure<ProtocolSettings>(libSettingsTypeResult.Error);

            var libSettingsType = libSettingsTypeResult.Value;

            // Десериалиизовать к этому типу
            ProtocolSettings settings;
            try
            {
                // Only JSON errors become failures; other exceptions propagate.
                settings = (ProtocolSettings)JsonConvert.DeserializeObject(jsonSettings, libSettingsType, new JsonSerializerSettings());
            }
            catch (JsonException ex)
            {
                return Result.Failure<ProtocolSettings>($"Ошибка чтения настроек протокола: {ex.Message}");
            }

            return settings;
        }
    }
}
