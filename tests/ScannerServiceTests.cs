/*
 * Runs ScannerService against a ScannerWrapper that watches a feeder folder inside a new temporary
 * directory, and then against no wrapper at all. The two tests separate
 * HardwareOperationException, thrown for a failed scan, from HardwareAccessException, thrown when
 * the wrapper cannot be reached.
 */
using System.IO;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using HardwareAccess.Services.Scanner;
using Microsoft.Extensions.Logging.Abstractions;
using StandIn.Scanner;

namespace Kiosk.Tests;

public class ScannerServiceTests
{
    [Fact]
    public async Task FeederPagesComeBackAsFileScansAndAnEmptyFeederFails()
    {
        var work = Directory.CreateTempSubdirectory("scan").FullName;
        var feeder = Path.Combine(work, "feeder");
        // The wrapper starts before the pages are written. ApplicationPaths is rooted at the same
        // directory, so DocumentScanDir lies inside it.
        using var wrapper = new ScannerWrapper(feeder);
        wrapper.Start();
        File.WriteAllBytes(Path.Combine(feeder, "1.jpg"), new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(feeder, "2.jpg"), new byte[] { 4, 5 });
        var paths = new ApplicationPaths(work);
        var service = new ScannerService(paths, NullLogger<ScannerService>.Instance);

        // The default scan must return the pages in file order with their bytes unchanged and save
        // each page under DocumentScanDir. A second call with IdentityCard, made with no new
        // files, must throw.
        var scans = await service.ScanFromDeviceAsync();

        Assert.Equal(new byte[] { 1, 2, 3 }, scans[0].Content);
        Assert.Equal(new byte[] { 4, 5 }, scans[1].Content);
        Assert.True(File.Exists(Path.Combine(paths.DocumentScanDir, scans[1].FileName)));
        await Assert.ThrowsAsync<HardwareOperationException>(() => service.ScanFromDeviceAsync(ScanType.IdentityCard));
    }

    [Fact]
    public async Task UnreachableWrapperEndsInHardwareAccessException()
    {
        // No wrapper is started here, so the scan cannot reach one.
        var service = new ScannerService(new ApplicationPaths(Path.GetTempPath()), NullLogger<ScannerService>.Instance);

        await Assert.ThrowsAsync<HardwareAccessException>(() => service.ScanFromDeviceAsync());
    }
}
