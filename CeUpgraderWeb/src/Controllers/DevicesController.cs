/*
 * Exposes async endpoints that read, add, change and remove devices within sessions, all
 * delegating to the DevicesProvider held by the injected UpdaterWorker. Each action awaits a
 * provider call that returns a result object. A result with IsFailure is logged and answered with
 * 400 carrying Error. Any exception, cancellation included, is logged through UnexpectedError and
 * also answered with 400. Success gives 200 with the value, or 204 for removal. Incoming DTOs are
 * either mapped to DeviceState here or passed straight to the provider.
 */
using CeUpgraderWeb.Workers;
using CeUpgrader.SaveLoadProviders;
using Microsoft.AspNetCore.Mvc;
using CeUpgrader.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CeUpgraderCommon;
using Microsoft.AspNetCore.Authorization;
using CeUpgraderWeb.Models;

namespace CeUpgraderWeb.Controllers
{
    [ApiController]
    [Authorize]
    [Route("api/[controller]/[action]")]
    public class DevicesController : ControllerBase
    {
        private readonly ILogger _logger;
        private readonly DevicesProvider _devicesProvider;
        /// <summary>
        /// The logger and provider come from the worker, the same way ChannelsController obtains
        /// its own.
        /// </summary>
        public DevicesController(UpdaterWorker updater)
        {
            _devicesProvider = updater.UpgraderMain.DevicesProvider;
            _logger = updater.Logger;
        }

        [HttpGet("{deviceGuid}")]
        public async Task<ActionResult<DeviceState>> GetDevice(Guid deviceGuid, CancellationToken token)
        {
            try
            {
                var result = await _devicesProvider.GetDeviceAsync(deviceGuid, token);
                if (result.IsFailure)
                {
                    _logger.Error("Ошибка запроса устройства: " + result.Error);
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
        /// Reached as e.g. POST api/Devices/AddDevices/{sessionGuid}, with the device list in the
        /// JSON body.
        /// </summary>
        [HttpPost("{sessionGuid}")]
        public async Task<ActionResult<IEnumerable<DeviceState>>> AddDevices(Guid sessionGuid, IEnumerable<DeviceInfoDTO> devicesDTO, CancellationToken token)
        {
            try
            {
                _logger.Info($"Добавление устройств ({devicesDTO.Count()}) к [{sessionGuid}]");
                // The mapping is lazy: the provider receives a deferred sequence, and each
                // enumeration builds fresh DeviceState objects. The DTO's Guid is not copied; only
                // the name, connection settings id, settings and direct-access flag are.
                var devices = devicesDTO.Select(d => new DeviceState
                {
                    Name = d.Name,
                    ConnectionSettingId = d.ConnectionSettingId,
                    Settings = d.Settings,
                    IsIECDirectAccess = d.IsIECDirectAccess
                });
                var addResult = await _devicesProvider.AddDevicesAsync(sessionGuid, devices, token);
                if (addResult.IsFailure)
                {
                    _logger.Error($"Ошибка добавления устройств к [{sessionGuid}]: {addResult.Error}");
                    return BadRequest(addResult.Error);
                }
                var addedDevices = addResult.Value;
                // Counts the collection the provider returned, not the incoming DTO list counted
                // in the earlier log line.
                _logger.Info($"Добавлено {addedDevices.Count()} устройств");
                return Ok(addResult.Value);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        /// <summary>
        /// Unlike AddDevices, the DTO goes to the provider unchanged and carries the device Guid in
        /// the body, with no route parameter.
        /// </summary>
        [HttpPut]
        public async Task<ActionResult<DeviceState>> PutDevice(DeviceInfoDTO deviceDTO, CancellationToken token)
        {
            try
            {
                _logger.Info($"Изменение устройства {deviceDTO.Name} [{deviceDTO.Guid}]");
                var result = await _devicesProvider.PutDeviceAsync(deviceDTO, token);

                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка изменения устройства {deviceDTO.Name} [{deviceDTO.Guid}]: {result.Error}");
                    return BadRequest(result.Error);
                }

                _logger.Info($"Изменение устройства {deviceDTO.Name} [{deviceDTO.Guid}] успешно");
                return Ok(result.Value);
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }

        /// <summary>
        /// Reached as PUT api/Devices/RemoveDevices, with both the session Guid and the device
        /// Guids taken from the JSON body.
        /// </summary>
        [HttpPut]
        public async Task<IActionResult> RemoveDevices(DeleteDevicesDTO deleteDTO, CancellationToken token)
        {
            try
            {
                _logger.Info($"Удаление устройств ({deleteDTO.DevicesGuids.Count()}) из [{deleteDTO.SessionGuid}]");
                var result = await _devicesProvider.RemoveDevicesAsync(deleteDTO.SessionGuid, deleteDTO.DevicesGuids, token);

                if (result.IsFailure)
                {
                    _logger.Error($"Ошибка удаления устройств из [{deleteDTO.SessionGuid}]: {result.Error}");
                    return BadRequest(result.Error);
                }

                // Reports the requested count, not a count confirmed by the provider.
                _logger.Info($"Удалено {deleteDTO.DevicesGuids.Count()} устройств из [{deleteDTO.SessionGuid}]");
                return NoContent();
            }
            catch (Exception e)
            {
                return BadRequest(_logger.UnexpectedError(e));
            }
        }
    }
}
