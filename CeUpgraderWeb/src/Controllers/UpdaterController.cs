/*
 * Authorized endpoints that start and stop the upgrade run for a session, and that report the
 * settings the worker requires. Start and stop delegate to the injected UpdaterWorker and log at
 * debug level. A failed result becomes a 400 with its error text, and success returns the session
 * GUID with 200.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgraderCommon;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CeUpgraderWeb.Controllers
{
    [ApiController]
    [Route("api/[controller]/[action]")]
    [Authorize]
    public class UpdaterController: ControllerBase
    {
        private readonly CeUpgraderWeb.Workers.UpdaterWorker _updater;
        private readonly CeUpgraderCommon.ILogger _logger;

        public UpdaterController(CeUpgraderWeb.Workers.UpdaterWorker updaterWorker)
        {
            _updater = updaterWorker;
            _logger = _updater.Logger;
        }

        
        /// <summary>
        /// Start and stop both use POST api/Updater/{action}/{sessionGuid}.
        /// </summary>
        [HttpPost("{sessionGuid}")]
        public async Task<IActionResult> StartUpdate(Guid sessionGuid, CancellationToken token)
        {
            try
            {
                _logger.Debug($"Старт обновления {sessionGuid}");
                // The request's token is passed on. If StartSession throws on cancellation, the
                // catch below turns that into a 400.
                var startResult = await _updater.StartSession(sessionGuid, token);
                if (startResult.IsFailure)
                {
                    _logger.Error($"ошибка старта обновления {sessionGuid}: {startResult.Error}");
                    return BadRequest(startResult.Error);
                }
                
                return Ok(sessionGuid);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        
        [HttpPost("{sessionGuid}")]
        public IActionResult StopUpdate(Guid sessionGuid)
        {
            try
            {
                _logger.Debug($"REST Остановка обновления {sessionGuid}");
                // Stopping is synchronous and takes no token. The worker's result decides whether
                // a stop request counts as a failure.
                var stopResult = _updater.StopSession(sessionGuid);
                if (stopResult.IsFailure)
                {
                    _logger.Error($"REST Ошибка остановки обновления {sessionGuid}: {stopResult.Error}");
                    return BadRequest(stopResult.Error);
                }
                
                return Ok(sessionGuid);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
        
        [HttpGet]
        public ActionResult<IDictionary<string, IDictionary<string, object>>>GetRequiredSettings()
        {
            // Returns the worker's nested map of string keys to setting dictionaries unchanged,
            // outside any try/catch.
            return Ok(_updater.GetRequiredSettings());
        }
    }
}
