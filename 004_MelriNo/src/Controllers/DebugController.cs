/*
 * Offers POST endpoints that call the CMS service and window messaging directly. They need an
 * authenticated caller and are hidden from the API explorer. TestMethod encrypts the given IP
 * address to Base64 with the configured CMS key and IV. SendWindowMessage forwards a message to a
 * window by title. SendFillStatus passes a fill status straight to the CMS service.
 */
using HardwareAccess.Domain.Enum;
using HardwareAccess.Exceptions;
using HardwareAccess.Utility;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MelriNo.DataTransfer;
using MelriNo.Services;

namespace MelriNo.Controllers
{
    [Authorize]
    [ApiController]
    [Route("[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class DebugController : ControllerBase
    {
        private readonly MachineSettings _settings;
        private readonly CmsInteractionService _cmsService;

        public DebugController(MachineSettings settings,
                                CmsInteractionService cmsService)
        {
            _settings = settings;
            _cmsService = cmsService;
        }


        [HttpPost("[action]")]
        public IActionResult TestMethod(string ipAddress)
        {
            var key = _settings.CmsSettings.Key;
            var iv = _settings.CmsSettings.IV;
            // The key and IV are read from settings on every call, so the result always uses the
            // current CMS settings.
            var encryptedIp = _cmsService.EncryptToBase64(ipAddress, key, iv);
            return Ok(encryptedIp);
        }

        [HttpPost("[action]")]
        public IActionResult SendWindowMessage(string windowTitle, WindowMessage message)
        {
            try
            {
                WindowMessagingUtility.SendWindowMessage(windowTitle, message);
                return Ok();
            }
            catch (SoftwareOperationException e)
            {
                // Only SoftwareOperationException becomes a 400 with its message; any other
                // exception propagates.
                return BadRequest(e.Message);
            }
        }


        [HttpPost("[action]")]
        public Task SendFillStatus(DataTransfer.Enum.FillStatus fillStatus)
        {
            // Returns the service's task without awaiting it, so the response has no body.
            return _cmsService.SendFillStatus(fillStatus);
        }
    }
}
