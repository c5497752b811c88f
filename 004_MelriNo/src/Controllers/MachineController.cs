using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using MelviTec;
using MelviTec.DataTransfer;
using MelriNo.DataTransfer;
using MelriNo.DataTransfer.Enum;
using MelriNo.Services;

using System;
using System.Threading;
using System.Threading.Tasks;

using System.Runtime.CompilerServices;

namespace MelriNo.Controllers
{
  [Authorize]
  [ApiController]
  [Route("[controller]")]
  public class MachineController : ControllerBase
  {
    private readonly IMelviTec _melviTec;
    private readonly ILogger _logger;
    private readonly MachineSettings _settings;
    private readonly ApplicationPaths _appPaths;
    private readonly CmsInteractionService _cmsService;

    /// <summary>
    /// Shared by every request and every controller instance, so cancelling it stops whatever
    /// hardware operation any client started; it is replaced, never reused, after a cancel.
    /// </summary>
    private static CancellationTokenSource TokenSource = new CancellationTokenSource();
    /// <summary>
    /// Serializes cancel-and-replace so two concurrent stop requests cannot both cancel and then
    /// overwrite each other's new source.
    /// </summary>
    private static readonly object _stopAllLock = new object();


    /// <summary>
    /// Class Constructor.
    /// </summary>
    /// <param name="melviTec">Object with high level functions to use application.</param>
    /// <param name="logger">Object responsible for logging events.</param>
    /// <param name="settings">Object with machine configuration.</param>
    /// <param name="appPaths">Object of ApplicationPaths class.</param>
    /// <param name="cmsService">Object for interaction with Content Management System.</param>
    public MachineController(IMelviTec melviTec, ILogger<MachineController> logger, MachineSettings settings,
      ApplicationPaths appPaths, CmsInteractionService cmsService)
    {
      _melviTec = melviTec;
      _logger = logger;
      _settings = settings;
      _appPaths = appPaths;
      _cmsService = cmsService;
    }


    /// <summary>
    /// Gets encrypted unique machine code.
    /// </summary>
    [HttpGet("MachineCode")]
    public ActionResult<object> GetMachineCode()
      => Ok(new { MachineCode = _cmsService.GenerateMachineCode() });

    /// <summary>
    /// Scans document and returns filename and file.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult<FileScan[]>> ScanDocument()
      => ExecuteOperation(async () =>
      {
        // The scan server is started before every scan request, not once at startup.
        Program.StartScanServer();
        return await _melviTec.ScanDocument(TokenSource.Token);
      });

    /// <summary>
    /// Scans identity card using sliding table.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult<ScanAndReadResult<IdentityCardData>>> ScanIdentityCard()
      => ExecuteOperation(async () =>
      {
        Program.StartScanServer();

        var fileScan = await _melviTec.ScanIdentityCard(TokenSource.Token);
        var base64File = Convert.ToBase64String(fileScan.Content);

        // Both branches currently run the same OCR and return the same result shape.
        if (_settings.IsDevelopment == true)
        {
          var developmentOcrService = new IdentityCardOcrService(_appPaths);
          var developmentIdentityData = developmentOcrService.RunOcrOnBase64Image(base64File);
          return new ScanAndReadResult<IdentityCardData>
          {
            FileScan = fileScan,
            ReadInformation = developmentIdentityData
          };
        }

        var ocrService = new IdentityCardOcrService(_appPaths);
        var identityData = ocrService.RunOcrOnBase64Image(base64File);
        return new ScanAndReadResult<IdentityCardData>
        {
          FileScan = fileScan,
          ReadInformation = identityData
        };
      });

    /// <summary>
    /// Gets the result of previous payment with pos device.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult<PosResult>> GetPosPaymentResult(string voucherNumber)
      => ExecuteOperation(async () =>
      {
        await Task.CompletedTask;
        // Reading the result is synchronous; the lambda still needs an awaited expression to be
        // async.
        var posResponse = _melviTec.ReadPayment(voucherNumber, TokenSource.Token);

        return new PosResult
        {
          PosResponse = posResponse,
          MachineCode = _cmsService.GenerateMachineCode()
        };
      });

    /// <summary>
    /// Receives payment from pos device.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult<PosResult>> PayWithPos(decimal amount, string voucherNumber)
      => ExecuteOperation(async () =>
      {
        // The third argument is passed to the terminal on every payment and is fixed here rather
        // than taken from settings.
        var posResponse = await _melviTec.PayWithPos(amount, voucherNumber, 946u, TokenSource.Token);

        return new PosResult
        {
          PosResponse = posResponse,
          MachineCode = _cmsService.GenerateMachineCode()
        };
      });

    /// <summary>
    /// Read PDF signature from device and returns file information.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult<FileScan>> ReadSignature()
      => ExecuteOperation(async () => await _melviTec.ReadSignature(TokenSource.Token));

    /// <summary>
    /// Unlocks deposit door for customer to insert documents.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult> OpenDepositDoor()
      => ExecuteOperation(async () => await _melviTec.OpenDepositDoor(TokenSource.Token));

    /// <summary>
    /// Locks deposit door after customer is finished.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult> CloseDepositDoor()
      => ExecuteOperation(async () => await _melviTec.CloseDepositDoor(TokenSource.Token));

    /// <summary>
    /// Prints PDF document.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult> PrintDocument(IFormFile file)
      => ExecuteOperation(async () =>
      {

        if (!file.FileName.ToLower().EndsWith("pdf"))
        {
          throw new ValidationException("Expecting PDF file");
        }

        using (var httpFileStream = file.OpenReadStream())
        {
          await _melviTec.PrintDocument(httpFileStream, TokenSource.Token);
        }
      });

    /// <summary>
    /// Prints PDF document and puts printed document in deposit.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult> PrintAndDeposit(IFormFile file)
      => ExecuteOperation(async () =>
      {
        if (!file.FileName.ToLower().EndsWith("pdf"))
        {
          throw new ValidationException("Expecting PDF file");
        }

        using (var httpFileStream = file.OpenReadStream())
        {
          // check depth
          var depthBefore = _melviTec.MeasureDocumentDepthMm();
          var fillStatusBefore = DetermineFillStatus(depthBefore);

          // When no depth sensor is configured the measured value is ignored and printing goes
          // ahead regardless of fill status.
          if (_settings.DeviceConfiguration.IsDepthSensorAvailable == true && fillStatusBefore == FillStatus.Full)
            throw new SoftwareOperationException("Cannot print document because document deposit is full.");

          // print and deposit
          await _melviTec.PrintAndDeposit(httpFileStream, TokenSource.Token);

          // check depth
          var depthAfter = _melviTec.MeasureDocumentDepthMm();
          var fillStatusAfter = DetermineFillStatus(depthAfter);

          // CMS is told only when the status crosses a threshold, e.g. Normal to Almost, not on
          // every deposit.
          if (fillStatusBefore != fillStatusAfter)
          {
            await _cmsService.SendFillStatus(fillStatusAfter);
          }
        }
      });

    /// <summary>
    /// Starts continuous measure of distance with proximity sensor.
    /// </summary>
    [HttpPost("[action]")]
    public void StartProximityTimer()
      => _melviTec.StartProximityTimer();

    /// <summary>
    /// Stops the continuous measure of distance.
    /// </summary>
    [HttpPost("[action]")]
    public void StopProximityTimer()
      => _melviTec.StopProximityTimer();

    /// <summary>
    /// Returns result if customer is presented to device.
    /// Continuous measure shuold be started first.
    /// </summary>
    [HttpPost("[action]")]
    public PresenceState CheckProximityPresence()
    {
      // Two checks will always be made, plus number of checks defined in settings.
      var checks = _settings.DeviceConfiguration.ProximityMinimumChecks + 2;
      // With ProximityMinimumChecks of 3 this makes up to 5 reads; the first read that yields a
      // value decides the answer.
      for (int i = 0; i < checks; i++)
      {
        var result = _melviTec.CheckProximityPresence();
        // A null reading means no usable measurement yet, so the loop tries again.
        if (result != null)
        {
          var presence = result.GetValueOrDefault();
          if (presence == true)
            return PresenceState.Present;
          return PresenceState.Absent;
        }
      }

      // Every read came back null, so presence cannot be decided.
      return PresenceState.Undefined;
    }

    /// <summary>
    /// Measures the depth of documents in distance sensor.
    /// </summary>
    [HttpPost("[action]")]
    public IActionResult MeasureDocumentDepth()
    {
      // MeasuredDepth is returned even when the sensor is marked unavailable, so clients should
      // check IsMeasurementAvailable first.
      var resp = new
      {
        IsMeasurementAvailable = _settings.DeviceConfiguration.IsDepthSensorAvailable,
        MeasuredDepth = _melviTec.MeasureDocumentDepthMm()
      };

      return Ok(resp);
    }

    /// <summary>
    /// Resets document slider and sliding table of ID card.
    /// </summary>
    [HttpPost("[action]")]
    public Task<ApiResult> ResetMechanics()
      => ExecuteOperation(async () => await _melviTec.ResetMechanics(TokenSource.Token));

    /// <summary>
    /// Creates new token to cancel all operations.
    /// </summary>
    [HttpPost("[action]")]
    public void StopAllOperations()
    {
      lock (_stopAllLock)
      {
        TokenSource.Cancel();
        // new token must be created, otherwise no other operation will be able to execute
        TokenSource = new CancellationTokenSource();
      }
    }

    /// <summary>
    /// TEST METHOD
    /// Sends the stop command to the motor with the specified index.
    /// </summary>
    [HttpPost("[action]")]
    public Task TestStopMotor(int index)
      => _melviTec.SendMotorWithDelay(index, MotorDestinations.StopMotor, default(TimeSpan));


    /// <summary>
    /// Thresholds are inclusive; with warning 80 and block 100, 79 is Normal, 80 to 99 Almost, 100
    /// or more Full. Block is checked only once warning is reached, so it is meant to be at least
    /// the warning threshold.
    /// </summary>
    private FillStatus DetermineFillStatus(int depthMm)
    {
      if (depthMm >= _settings.DeviceConfiguration.DepthWarningThreshold)
      {
        if (depthMm >= _settings.DeviceConfiguration.DepthBlockThreshold)
          return FillStatus.Full;

        return FillStatus.Almost;
      }

      return FillStatus.Normal;
    }

    /// <summary>
    /// Turns expected failures into an ApiResult with IsSuccess false so the client gets a readable
    /// message; anything else is logged and rethrown to the framework.
    /// </summary>
    private async Task<ApiResult<T>> ExecuteOperation<T>(Func<Task<T>> handler, [CallerMemberName] string? memberName = "Undefined")
    {
      _logger.LogInformation("Request for {0}.", memberName);
      try
      {
        var data = await handler();
        _logger.LogInformation("Completed {0}.", memberName);
        return new ApiResult<T>
        {
          IsSuccess = true,
          Data = data
        };
      }
      catch (ValidationException ve)
      {
        return new ApiResult<T>
        {
          IsSuccess = false,
          ErrorMessage = ve.Message,
        };
      }
      catch (OperationCanceledException)
      {
        _logger.LogWarning("Operation {0} has been canceled.", memberName);
        return new ApiResult<T>
        {
          IsSuccess = false,
          ErrorMessage = "Operation has been canceled."
        };
      }
      catch (Exception ex) when (ex is HardwareAccessException || ex is HardwareOperationException || ex is SoftwareOperationException)
      {
        // exception.Message was used to show user friendly message
        _logger.LogError(ex, "Failed to {0}.", memberName);
        return new ApiResult<T>
        {
          IsSuccess = false,
          ErrorMessage = ex.Message
        };
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unexpected error trying to {0}.", memberName);
        // Rethrow keeps the original stack; the client then gets the framework's error response
        // instead of an ApiResult.
        throw;
      }
    }

    /// <summary>
    /// Same contract as the generic overload, for operations that return no data.
    /// </summary>
    private async Task<ApiResult> ExecuteOperation(Func<Task> handler, [CallerMemberName] string? memberName = "Undefined")
    {
      _logger.LogInformation("Request for {0}.", memberName);
      try
      {
        await handler();
        _logger.LogInformation("Completed {0}.", memberName);
        return new ApiResult
        {
          IsSuccess = true,
        };
      }
      catch (ValidationException ve)
      {
        return new ApiResult
        {
          IsSuccess = false,
          ErrorMessage = ve.Message,
        };
      }
      catch (OperationCanceledException)
      {
        _logger.LogWarning("Operation {0} has been canceled.", memberName);
        return new ApiResult
        {
          IsSuccess = false,
          ErrorMessage = "Operation has been canceled."
        };
      }
      catch (Exception ex) when (ex is HardwareAccessException || ex is HardwareOperationException || ex is SoftwareOperationException)
      {
        // exception.Message can be shown to user directly since it is a user friently message
        _logger.LogError(ex, "Failed to {0}.", memberName);
        return new ApiResult
        {
          IsSuccess = false,
          ErrorMessage = ex.Message
        };
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Unexpected error trying to {0}.", memberName);
        throw;
      }
    }

  }
}
