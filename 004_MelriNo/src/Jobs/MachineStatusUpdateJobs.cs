/*
 * Hangfire job that logs, then sends the machine status through the CMS service.
 */
using Hangfire;
using MelriNo.Services;

namespace MelriNo.Jobs;

internal class MachineStatusUpdateJobs
{
    private readonly ILogger<MachineStatusUpdateJobs> _logger;
    private readonly CmsInteractionService _cmsService;

    public MachineStatusUpdateJobs(ILogger<MachineStatusUpdateJobs> logger,
        CmsInteractionService cmsService)
    {
        _logger = logger;
        _cmsService = cmsService;
    }
    /// <summary>
    /// On failure Hangfire retries up to three times, waiting 60 seconds, then one hour, then four
    /// hours.
    /// </summary>
    [AutomaticRetry(Attempts = 3, DelaysInSeconds = [60, 3600, 14400])]
    public async Task StatusUpdateJob()
    {
        _logger.LogInformation("Sending status update");
        // Awaiting lets a failed CMS call fail the job, which triggers the retries.
        await _cmsService.SendMachineStatus();
    }
}
