/*
 * Stores connection settings in the database and turns stored rows back into typed settings
 * objects and live connection instances. Each row keeps its library name and a JSON blob. The
 * concrete settings type is looked up in the dynamic library storage by library name, and the JSON
 * is deserialized into that type. A hash is built from the settings' identifier properties; it is
 * recomputed whenever a settings object is built or edited, and it is saved on the row. An
 * in-memory busy list, guarded by one lock, marks hashes handed out by GetSettingsByHash until
 * FreeHash releases them and raises FreeHashEvent.
 */
using CSharpFunctionalExtensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders.DB;
using Newtonsoft.Json;
using CeUpgraderCommon;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text;

namespace CeUpgrader.SaveLoadProviders
{
    public class ConnectionLibProvider : DBProvider
    {
        private readonly DynamicLibStorage _dynamicLibStorage;

        /// <summary>
        /// Raised by FreeHash while the busy lock is still held, so handlers run inside that lock;
        /// the argument is the freed hash.
        /// </summary>
        public event EventHandler<string> FreeHashEvent;

        /// <summary>
        /// Hashes currently handed out to callers; every read or change of this list happens under
        /// _busyLocker.
        /// </summary>
        private readonly List<string> _busyHashes = new List<string>();
        private readonly object _busyLocker = new object();

        public ConnectionLibProvider(DynamicLibStorage dynamicLibStorage, ILogger logger) : base(logger)
        {
            _dynamicLibStorage = dynamicLibStorage;
        }

        public void AddSettings(ConnectionSettings connectionSettings)
        {
            using var dbContext = GetDBContext();
            var storeModel = new ConnectionStoreModel(connectionSettings);
            dbContext.ConnectionSettings.Add(storeModel);
            dbContext.SaveChanges();

            // Reads the key back after SaveChanges so the caller's object carries the stored row's
            // Id; the range overload below does not copy Ids back.
            connectionSettings.Id = storeModel.Id;
        }

        public void AddSettings(IEnumerable<ConnectionSettings> connectionSettings)
        {
            using var dbContext = GetDBContext();
            var storeModels = connectionSettings.Select(setts => new ConnectionStoreModel(setts));
            dbContext.ConnectionSettings.AddRange(storeModels);
            dbContext.SaveChanges();
        }

        /// <summary>
        /// Collects the public properties of the runtime settings type that carry
        /// IdentifierAttribute; only these feed the hash.
        /// </summary>
        private IList<PropertyInfo> GetIdentMembers(ConnectionLibSettings settings)
        {
            var identMembers = new List<PropertyInfo>();
            var props = settings.GetType().GetProperties();
            var identAttrType = typeof(IdentifierAttribute);
            foreach (var prop in props)
                if (prop.IsDefined(identAttrType))
                    identMembers.Add(prop);
            
            return identMembers;
        }
        /// <summary>
        /// For each identifier property this appends the library name, the property name and the
        /// value's ToString, with null becoming empty. It then MD5-hashes the ASCII bytes and
        /// decodes the 16 digest bytes back to a string with ASCII. For example, one identifier
        /// Port=502 on library L gives the input "LPort502". Non-identifier properties never change
        /// the hash, and settings with no identifier properties all hash the same empty input.
        /// </summary>
        public string GetMD5Hash(ConnectionSettings settings)
        {
            var connLibSetts = settings.LibSettings;
            var identMembers = GetIdentMembers(connLibSetts);
            var builder = new StringBuilder();
            foreach (var identMember in identMembers)
            {
                builder.Append(settings.LibName);
                builder.Append(identMember.Name);
                builder.Append(identMember.GetValue(connLibSetts)?.ToString() ?? string.Empty);
            }

            var hashBytes = MD5.HashData(Encoding.ASCII.GetBytes(builder.ToString()));

            return Encoding.ASCII.GetString(hashBytes);
        }

        /// <summary>
        /// Copies Id, Name and LibName from the row and deserializes the JSON through
        /// DeserializeSettings. It recomputes the hash from the result rather than reading the
        /// row's stored Hash.
        /// </summary>
        public Result<ConnectionSettings> CreateLibSettings(ConnectionStoreModel storeModel)
        {
            var newSettings = new ConnectionSettings
            {
                Id = storeModel.Id,
                Name = storeModel.Name,
                LibName = storeModel.LibName
            };

            var settings = DeserializeSettings(storeModel);
            if (settings.IsFailure)
                return Result.Failure<ConnectionSettings>(settings.Error);

            newSettings.LibSettings = settings.Value;
            newSettings.Hash = GetMD5Hash(newSettings);

            return newSettings;
        }
        /// <summary>
        /// Instantiates the first type in the library's assembly whose direct base is
        /// ConnectionLibSettings, using its parameterless constructor, and falls back to the base
        /// type itself. Nothing is saved, so Id and Name stay at their defaults.
        /// </summary>
        public Result<ConnectionSettings> CreateDefaultConnectionSettings(string libName)
        {
            var connLibTypeResult = _dynamicLibStorage.ConnectionFactory.GetLibType(libName);
            if (connLibTypeResult.IsFailure)
                return Result.Failure<ConnectionSettings>(connLibTypeResult.Error);

            var assembly = connLibTypeResult.Value.Assembly;
            var types = assembly.GetTypes();
            var type = types.FirstOrDefault(t => t.BaseType == typeof(ConnectionLibSettings)) ?? typeof(ConnectionLibSettings);
            var connLibSetts = (ConnectionLibSettings)Activator.CreateInstance(type);
            var settings = new ConnectionSettings
            {
                LibName = libName,
                LibSettings = connLibSetts
            };
            settings.Hash = GetMD5Hash(settings);
            return settings;
        }

        /// <summary>
        /// Loads the settings by Id, asks the factory for a new connection of that library and
        /// attaches the deserialized library settings to it. Any lookup or creation failure is
        /// passed through as the result.
        /// </summary>
        public Result<IConnectionLib> GetConnectionLibById(int id, ILogger connectionLogger)
        {
            var findResult = GetSettingsById(id);
            if (findResult.IsFailure)
                return Result.Failure<IConnectionLib>(findResult.Error);

            var connectionSettings = findResult.Value;
            if (connectionSettings == null)
                return Result.Failure<IConnectionLib>($"Канал связи #{id} не найдены настройки");

            var connectionCreateResult = _dynamicLibStorage.ConnectionFactory.CreateConnection(connectionSettings.LibName, connectionLogger);

            if (connectionCreateResult.IsFailure)
                return connectionCreateResult;

            var connection = connectionCreateResult.Value;
            connection.Settings = connectionSettings.LibSettings;

            return connection;

        }

        /// <summary>
        /// Called only from GetSettingsByHash after it has checked that the hash is absent, so each
        /// hash is listed once. The nested lock on the same thread does not block.
        /// </summary>
        private void BusyHash(string hash)
        {
            lock (_busyLocker)
            {
                _busyHashes.Add(hash);
                _logger.Debug($"[{hash}] set as busy");
            }
        }
        /// <summary>
        /// Removes one occurrence of the hash and notifies subscribers. Freeing a hash that is not
        /// busy still logs and raises the event.
        /// </summary>
        internal void FreeHash(string hash)
        {
            lock (_busyLocker)
            {
                _busyHashes.Remove(hash);
                _logger.Debug($"[{hash}] set as free");
                FreeHashEvent?.Invoke(this, hash);
            }
        }
        public bool IsBusy(string hash)
        {
            lock (_busyLocker)
            {
                return _busyHashes.Contains(hash);
            }
        }
        /// <summary>
        /// The check and the mark happen inside one lock, so two callers asking for the same free
        /// hash cannot both get it. The first caller gets the rows and marks the hash busy; the
        /// second gets a failure until FreeHash runs. When no row matches, an empty list is
        /// returned and the hash stays free.
        /// </summary>
        internal Result<IEnumerable<ConnectionSettings>> GetSettingsByHash(string hash)
        {
            _logger.Debug($"Try get settings [{hash}]");

            lock (_busyLocker)
            {
                if (_busyHashes.Contains(hash))
                {
                    _logger.Debug($"Settings [{hash}] is busy");
                    return Result.Failure<IEnumerable<ConnectionSettings>>($"каналы связи с [{hash}] заняты");
                }
                _logger.Debug($"Settings [{hash}] is free");

                using var dbContext = GetDBContext();

                var settings = dbContext.ConnectionSettings.Where(x => x.Hash == hash).ToConnectionSettings(this).ToList();
                // Handed-out settings stay busy until the caller frees the hash.
                if (settings.Any()) BusyHash(hash);
                return settings;
            }
        }

        public IReadOnlyCollection<ConnectionSettings> GetConnectionSettings()
        {
            using var dbContext = GetDBContext();

            return dbContext.ConnectionSettings.ToConnectionSettings(this).ToList();
        }
        public Result<ConnectionSettings> GetSettingsById(int id)
        {
            using var dbContext = GetDBContext();

            var storeModel = GetSettingsById(id, dbContext);

            if (storeModel.IsFailure)
                return Result.Failure<ConnectionSettings>(storeModel.Error);

            return CreateLibSettings(storeModel.Value);
        }
        /// <summary>
        /// Defaults to NoTracking for read-only callers. PutConnectionSettings and RemoveSettings
        /// pass TrackAll so the returned row is tracked and SaveChanges writes their changes.
        /// </summary>
        private Result<ConnectionStoreModel> GetSettingsById(int id, DataContext dbContext, QueryTrackingBehavior behavior = QueryTrackingBehavior.NoTracking)
        {
            var storeModel = dbContext.ConnectionSettings.AsTracking(behavior).FirstOrDefault(c => c.Id == id);

            if (storeModel == null)
                return Result.Failure<ConnectionStoreModel>($"настройки [{id}] канала связи не найдены");

            return storeModel;
        }

        /// <summary>
        /// Serializes with the runtime type so that properties of the library's derived settings
        /// class are written, not only those of ConnectionLibSettings.
        /// </summary>
        internal static string SerializeSettings(ConnectionLibSettings settings)
        {
            var type = settings.GetType();
            return JsonConvert.SerializeObject(settings, type, new JsonSerializerSettings());
        }
        /// <summary>
        /// The target type comes from the library factory by the row's LibName, so a row whose
        /// library type cannot be resolved fails here.
        /// </summary>
        internal Result<ConnectionLibSettings> DeserializeSettings(ConnectionStoreModel storeModel)
        {
            var settingsTypeResult = _dynamicLibStorage.ConnectionFactory.GetLibSettingsType(storeModel.LibName);

            if (settingsTypeResult.IsFailure)
                return Result.Failure<ConnectionLibSettings>(settingsTypeResult.Error);

            var type = settingsTypeResult.Value;

            return (ConnectionLibSettings)JsonConvert.DeserializeObject(storeModel.LibSettingsJson, type, new JsonSerializerSettings());
        }

        /// <summary>
        /// The JSON must be rewritten before CreateLibSettings, which deserializes from the row, so
        /// that the returned object and its new hash reflect the edited values. The hash is then
        /// copied to the row before SaveChanges. The libName argument is stored as Name, and
        /// LibName is left unchanged.
        /// </summary>
        public Result<ConnectionSettings> PutConnectionSettings(int id, string libName, Dictionary<string, object> settingsDictionary)
        {
            using var dbContext = GetDBContext();
            var storeModelResult = GetSettingsById(id, dbContext, QueryTrackingBehavior.TrackAll);

            if (storeModelResult.IsFailure)
                return Result.Failure<ConnectionSettings>(storeModelResult.Error);

            var storeModel = storeModelResult.Value;
            var deserializeResult = DeserializeSettings(storeModel);

            if (deserializeResult.IsFailure)
                return Result.Failure<ConnectionSettings>(deserializeResult.Error);

            var settings = deserializeResult.Value;

            Helpers.FillProperties(settings, settingsDictionary);

            storeModel.LibSettingsJson = SerializeSettings(settings);
            storeModel.Name = libName;

            var newSettingsResult = CreateLibSettings(storeModel);
            if (newSettingsResult.IsFailure)
                return newSettingsResult;

            storeModel.Hash = newSettingsResult.Value.Hash;
            dbContext.SaveChanges();

            return newSettingsResult;
        }
        public Result RemoveSettings(int id)
        {
            using var dbContext = GetDBContext();
            var storeModelResult = GetSettingsById(id, dbContext, QueryTrackingBehavior.TrackAll);

            if (storeModelResult.IsFailure)
                return Result.Failure(storeModelResult.Error);

            var storeModel = storeModelResult.Value;

            // A row whose hash is currently handed out by GetSettingsByHash cannot be deleted
            // until that hash is freed.
            if (IsBusy(storeModel.Hash))
                return Result.Failure($"Настройки [{id}] используются в данный момент");

            dbContext.ConnectionSettings.Remove(storeModel);
            dbContext.SaveChanges();

            return Result.Success();
        }
    }
}
