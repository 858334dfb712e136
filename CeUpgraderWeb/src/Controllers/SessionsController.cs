/*
 * Authorized REST endpoints for upgrade sessions: create, list, read, change container, update
 * session and protocol settings, delete, and reset progress. Each action gets its collaborators
 * from the injected UpdaterWorker and calls a provider that returns a result object. It logs a
 * failed result and returns a 400, or a 404 for settings updates. The flasher reports which
 * sessions are running right now. Removal and progress reset are refused for those sessions.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Models;
using CeUpgrader.SaveLoadProviders;
using CeUpgrader.Statistics;
using CeUpgraderCommon;
using CeUpgraderWeb.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CeUpgraderWeb.Controllers
{
    /// <summary>
    /// Routes resolve to api/Sessions/{action name}, plus a trailing {sessionGuid} segment where an
    /// action's template adds one. With ApiController, simple parameters that have no template are
    /// bound from the query string, and complex ones from the JSON body.
    /// </summary>
    [ApiController]
    [Authorize]
    [Route("api/[controller]/[action]")]
    public class SessionsController: ControllerBase
    {
        private readonly CeUpgraderWeb.Workers.UpdaterWorker _updater;
        private readonly CeUpgraderCommon.ILogger _logger;
        private readonly CeUpgrader.SaveLoadProviders.SessionProvider _sessionProvider;
        private readonly CeUpgrader.Flasher.Flasher _flasher;

        private readonly SettingsProvider _settingsProvider;
        

        /// <summary>
        /// Only the worker is injected. The logger, session provider, settings provider and flasher
        /// are read from it once here, so the controller shares whatever instances the worker holds
        /// when it is constructed.
        /// </summary>
        public SessionsController(CeUpgraderWeb.Workers.UpdaterWorker updater)
        {
            _updater = updater;
            _logger = updater.Logger;            
            _sessionProvider = _updater.UpgraderMain.SessionProvider;
            _settingsProvider = _updater.UpgraderMain.SettingsProvider;
            _flasher = updater.Flasher;
        }
        
        [HttpGet]
        public IActionResult GetContainerNames()
        {
           // Returns the worker's container list as is, with no try/catch. An exception here
           // therefore goes to the framework's default handling, not the 400 path the other
           // actions use.
           return Ok(_updater.GetContainers());
        }

        [HttpPost]
        public async Task<ActionResult<SessionStoreModel>> CreateSession(CreateSessionDTO createSesionDTO, CancellationToken token)
        {
            try
            {
                _logger.Info($"Запрос создания сессии {createSesionDTO.SessionName} [{createSesionDTO.ContainerName}]");
                // Two steps. CreateSession builds the session from the name and container, and a
                // failure there is reported before anything is added. AddSessionAsync then stores
                // it, so a failed add returns only the error text.
                var createResult = _sessionProvider.CreateSession(createSesionDTO.SessionName,
                    createSesionDTO.ContainerName);
                if (createResult.IsFailure)
                {
                    _logger.Error($"Ошибка создания сессии {createSesionDTO.SessionName} [{createSesionDTO.ContainerName}]: {createResult.Error}");
                    return BadRequest(createResult.Error);
                }

                var session = createResult.Value;
                var addResult = await _sessionProvider.AddSessionAsync(session, token);
                if (addResult.IsFailure)
                {
                    _logger.Error($"Ошибка создания сессии {createSesionDTO.SessionName} [{createSesionDTO.ContainerName}]: {addResult.Error}");
                    return BadRequest(addResult.Error);
                }
                return Ok(new SessionStoreModel(session));
            }
            catch (Exception e)
            {
                // Any exception becomes a 400 whose body is the value UnexpectedError returns.
                // This includes an OperationCanceledException raised when the client aborts.
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
        
        [HttpGet]
        public async Task<ActionResult<IEnumerable<SessionStoreModel>>> GetSessions(CancellationToken token)
        {
            try
            {
                var models = await _sessionProvider.GetSessionModelsAsync(token);
                // IsActive is not read from storage. It is filled in on each request from the
                // flasher, so the list shows which sessions are running at the moment of the call.
                foreach (var model in models)
                    model.IsActive = _updater.Flasher.IsActiveSession(model.Guid);
                return Ok(models);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        } 
        
        [HttpGet("{sessionGuid}")]
        public async Task<ActionResult<IEnumerable<SessionStoreModel>>> 
            GetSession(Guid sessionGuid, CancellationToken token)
        {
            try
            {
                var result = await _sessionProvider.GetSessionModelAsync(sessionGuid, token);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка запроса сессии [{sessionGuid}]: {result.Error}");
                    return BadRequest(result.Error);
                }
                var model = result.Value;
                model.IsActive = _updater.Flasher.IsActiveSession(model.Guid);
                return Ok(model);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        /// <summary>
        /// containerName has no route or body marker, so it arrives as a query parameter, e.g. PUT
        /// api/Sessions/PutContainer/{guid}?containerName=X.
        /// </summary>
        [HttpPut("{sessionGuid}")]
        public async Task<IActionResult> PutContainer(Guid sessionGuid, string containerName, CancellationToken token)
        {
            try
            {
                _logger.Info($"Изменение контейнера сессии [{sessionGuid}] на ${containerName}");
                var result = await _sessionProvider.ChangeContainerAsync(sessionGuid, containerName, token);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка изменения контейнера: {result.Error}");
                    return BadRequest(result.Error);
                }

                return NoContent();
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        
        [HttpPut]
        public async Task<ActionResult<SessionSettingsDTO>> PutSessionSettings(SessionSettingsDTO sessionSettings, CancellationToken token)
        {
            try
            {
                _logger.Info($"Изменение настроек [{sessionSettings.Guid}]");
                var putResult = await _settingsProvider.PutSessionSettingsAsync(sessionSettings, token);
                if (putResult.IsFailure)
                {
                    _logger.Error($"Ошибка изменения настроек: {putResult.Error}");
                    // A failed settings put is answered with 404, unlike most actions here, which
                    // answer 400.
                    return NotFound(putResult.Error);
                }

                // The settings value from the provider converts implicitly into a 200 response
                // body.
                return putResult.Value;
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
        
        [HttpPut("{sessionGuid}")]
        public async Task<ActionResult<Dictionary<string,object>>> PutProtocolSettings(Guid sessionGuid, Dictionary<string,object> protocolSettings, CancellationToken token)
        {
            try
            {
                _logger.Info($"Изменение настроек протокола для [{sessionGuid}]");
                var putResult = await _settingsProvider.PutProtocolSettingsAsync(sessionGuid, protocolSettings, token);
                if (putResult.IsFailure)
                {
                    _logger.Error($"Ошибка изменения настроек протокола для [{sessionGuid}]: {putResult.Error}");
                    return NotFound(putResult.Error);
                }

                _logger.Info($"Изменение настроек протокола для [{sessionGuid}] успешно");
                // Returns the dictionary the client sent, not one read back from storage.
                return protocolSettings;
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        

        [HttpDelete("{sessionGuid}")]
        public async Task<IActionResult> RemoveSession(Guid sessionGuid, CancellationToken token)
        {
            try
            {
                _logger.Info($"Удаление сессии [{sessionGuid}]");
 
                // Deleting a running session is refused up front. The check happens before the
                // provider is called, so the stored record of a running session stays as it is.
                if (_flasher.IsActiveSession(sessionGuid))
                    return BadRequest($"Ошибка удаления сессии {sessionGuid}: сессия запущена");
  
                var result = await _sessionProvider.RemoveSessionAsync(sessionGuid, token);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка удаления сессии {sessionGuid}: {result.Error}");
                    return BadRequest(result.Error);
                }

                return NoContent();
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
        

        [HttpPut("{sessionGuid}")]
        public async Task<ActionResult<SessionStoreModel>> DropSessionProgress(Guid sessionGuid, CancellationToken token)
        {
            try
            {
                _logger.Info($"Сброс прогресса сессии [{sessionGuid}]");
                
                // Same guard as removal: progress can be reset only while the flasher reports the
                // session as not running.
                if (_flasher.IsActiveSession(sessionGuid))
                    return BadRequest($"Ошибка сброса сессии {sessionGuid}: сессия запущена");
                
                var result = await _sessionProvider.DropProgress(sessionGuid, token);
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка сброса сессии {sessionGuid}: {result.Error}");
                    return BadRequest(result.Error);
                }

                // The model returned by DropProgress becomes the 200 response body.
                return result.Value;
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
    }
}
