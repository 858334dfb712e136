/*
 * Exposes endpoints to list, read, create, change and delete connection-channel settings, backed
 * by the ConnectionLibProvider of the injected UpdaterWorker. Each action except AvailableConLibs
 * wraps its call in try/catch. A provider result with IsFailure is logged and returned as 400
 * carrying its Error, and a thrown exception becomes 400 with whatever the logger's
 * UnexpectedError produces. Success returns 200, or 204 for deletion. Creating settings is a
 * two-step sequence: build defaults for a library, then rename and store them.
 */
using CeUpgraderWeb.Models;
using CeUpgraderWeb.Workers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader;
using CeUpgraderCommon;
using System;
using System.Collections.Generic;

namespace CeUpgraderWeb.Controllers
{
    [ApiController]
    [Authorize]
    [Route("api/[controller]/[action]")]
    public class ChannelsController : ControllerBase
    {
        private readonly UpdaterWorker _updater;
        private readonly ConnectionLibProvider _connectionLibProvider;
        private readonly ILogger _logger;

        /// <summary>
        /// The logger and provider are taken from the injected worker rather than injected
        /// separately, so the controller works with whatever instances that worker holds.
        /// </summary>
        public ChannelsController(UpdaterWorker updater)
        {
            _updater = updater;
            _logger = _updater.Logger;
            _connectionLibProvider = _updater.UpgraderMain.ConnectionLibProvider;
        }

        [HttpGet]
        public IActionResult AvailableConLibs()
        {
            // Not wrapped in try/catch, so an exception here reaches the ASP.NET Core pipeline
            // instead of becoming a 400.
            return Ok(_updater.GetAvaliableConLibs());
        }

        [HttpGet]
        public ActionResult<IReadOnlyCollection<ConnectionSettings>> GetSettings()
        {
            try
            {
                return Ok(_connectionLibProvider.GetConnectionSettings());
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        /// <summary>
        /// The template appends to the controller route, giving e.g. GET
        /// api/Channels/GetSettingsById/5 with id = 5.
        /// </summary>
        [HttpGet("{id}")]
        public ActionResult<ConnectionSettings> GetSettingsById(int id)
        {
            try
            {
                _logger.Info($"Запрос настроек [{id}]");
                // Lookup failures come back as a failed result rather than an exception, so the
                // error text reaches the client as the 400 body.
                var result = _connectionLibProvider.GetSettingsById(id);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка запроса настроек [{id}]: {result.Error}");
                    return BadRequest(result.Error);
                }
                return Ok(result.Value);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        /// <summary>
        /// With [ApiController], the DTO is bound from the JSON body. LibName picks which library's
        /// defaults to build, and SettingsName names the new entry.
        /// </summary>
        [HttpPost]
        public ActionResult<ConnectionSettings> CreateDefaultSettings(CreateChannelSettingsDTO createDTO)
        {
            try
            {
                _logger.Info($"Создание настроек по умолчанию для {createDTO.LibName}");
                var defaultSettingsResult = _connectionLibProvider.CreateDefaultConnectionSettings(createDTO.LibName);

                if (defaultSettingsResult.IsFailure)
                {
                    _logger.Error($"Ошибка создания настроек канала связи {createDTO.LibName} по умолчанию: {defaultSettingsResult.Error}");
                    return BadRequest(defaultSettingsResult.Error);
                }
                _logger.Info($"Настройки по умолчанию для {createDTO.LibName} созданы");

                var defSettings = defaultSettingsResult.Value;
                // The name is set before AddSettings so that the stored entry and the returned
                // object both carry the caller's name.
                defSettings.Name = createDTO.SettingsName;
                // AddSettings throws when the settings are not stored, which the catch below turns
                // into a bad request.
                _connectionLibProvider.AddSettings(defSettings);

                // Returning the value converts implicitly to ActionResult, producing a 200 with
                // the settings once they have been added.
                return defSettings;

            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        [HttpPut("{id}")]
        public ActionResult<ConnectionSettings> PutSettings(int id, PutChannelDTO putChannelDTO)
        {
            try
            {
                _logger.Info($"Изменение настроек [{id}]");
                // The name and settings from the body are applied to the entry with the route id,
                // and the settings the provider returns are sent back.
                var result = _connectionLibProvider.PutConnectionSettings(id, putChannelDTO.Name, putChannelDTO.Settings);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка записи настроек канала {id}: {result.Error}");
                    return BadRequest(result.Error);
                }

                return Ok(result.Value);

            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        [HttpDelete("{id}")]
        public IActionResult DeleteSettings(int id)
        {
            try
            {
                _logger.Info($"Удаление настроек [{id}]");
                var result = _connectionLibProvider.RemoveSettings(id);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка удаления настроек канала связи [{id}]: {result.Error}");
                    return BadRequest(result.Error);
                }
                // Answers 204 with no body, so the deleted settings are not echoed back.
                return NoContent();

            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
    }

}
