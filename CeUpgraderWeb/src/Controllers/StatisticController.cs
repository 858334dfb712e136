/*
 * Authorized read-only endpoints that return upgrade statistics for one session, for all sessions,
 * or globally. Each action reads FlasherStatistic from the injected worker's UpgraderMain at call
 * time. Each wraps its call in a try/catch that turns any exception, cancellation included, into a
 * 400 whose body is the value returned by the logger's UnexpectedError.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CeUpgrader;
using CeUpgrader.Statistics;
using CeUpgraderCommon;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace CeUpgraderWeb.Controllers
{
    [ApiController]
    [Authorize]
    [Route("api/[controller]/[action]")]
    public class StatisticController : ControllerBase
    {
        private readonly CeUpgraderWeb.Workers.UpdaterWorker _updater;
        private readonly CeUpgraderCommon.ILogger _logger;
        private readonly FlasherStatistic _statistic;


        public StatisticController(CeUpgraderWeb.Workers.UpdaterWorker updater)
        {
            _updater = updater;
            _logger = _updater.Logger;
            _statistic = updater.UpgraderMain.FlasherStatistic;
        }

        [HttpGet]
        public async Task<ActionResult<SessionStatistic>> SessionStatistic(Guid sessionGuid, CancellationToken token)
        {
            try
            {
                _logger.Info($"Запрос сбора статистики для [{sessionGuid}]");
                var statistic = _updater.UpgraderMain.FlasherStatistic;
                var result = await statistic.GrabStatistics(sessionGuid, token);
                // Only the single-session call returns a result object. Its failure is logged and
                // answered with a 400 carrying the error text.
                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка сбора статистики для [{sessionGuid}]: {result.Error}");
                    return BadRequest(result.Error);
                }

                return Ok(result.Value);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        [HttpGet]
        public async Task<ActionResult<IEnumerable<SessionStatistic>>> SessionsStatistic(CancellationToken token)
        {
            try
            {
                var statistic = _updater.UpgraderMain.FlasherStatistic;
                // The all-sessions and global calls return their data directly, so their only
                // failure path is an exception caught below.
                var data = await statistic.GrabStatistics(token);
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        [HttpGet]
        public async Task<ActionResult<GlobalStatistic>> GlobalStatistics(CancellationToken token)
        {
            try
            {
                var statistic = _updater.UpgraderMain.FlasherStatistic;
                var data = await statistic.GrabGlobalStatistics(token);
                
                return Ok(data);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
    }
}
