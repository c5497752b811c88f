/*
 * FinishSigningEvent is subscribed before ActivatePadScreen, so the event cannot fire unobserved.
 * The test expects, within 10 seconds, a file in SignaturesDir that begins with the first four
 * bytes of the PNG signature.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Kiosk.Tests;

public class SignaturePadServiceTests
{
    [Fact]
    public async Task ActivatePadScreenEndsInAPngUnderSignaturesDir()
    {
        var paths = new ApplicationPaths(Directory.CreateTempSubdirectory("sign").FullName);
        var service = new SignaturePadService(paths, NullLogger<SignaturePadService>.Instance);
        var signed = new TaskCompletionSource<string>();
        service.FinishSigningEvent += (_, e) => signed.TrySetResult(e.FilePath);

        service.ActivatePadScreen();
        var file = await signed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(paths.SignaturesDir, Path.GetDirectoryName(file));
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(file)[..4]);
    }
}
