/*
 * Opens MicroControllerService on one end of a PtyPair. Where a Board is started on the other end,
 * the test checks that motor commands and status queries travel over that serial link. Without a
 * Board, or with a path that cannot be opened, the tests check the null status and the exceptions.
 */
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Kiosk.Tests.Helpers;
using Microsoft.Extensions.Logging.Abstractions;
using StandIn.Board;

namespace Kiosk.Tests;

public class MicroControllerServiceTests
{
    /// <summary>
    /// Only the COM port is configured, and InitSerial is called before returning. An unopenable
    /// port therefore makes Open itself throw.
    /// </summary>
    private static MicroControllerService Open(string port)
    {
        var service = new MicroControllerService(new HardwareConfiguration { MicroControllerCom = port }, NullLogger<MicroControllerService>.Instance);
        service.InitSerial();
        return service;
    }

    [Fact]
    public async Task MotorCommandsMoveThePaperThatQueryStatusReports()
    {
        using var pty = new PtyPair();
        using var board = new Board(pty.B);
        board.Start();
        var service = Open(pty.A);
        board.Person("deposit");
        board.Person("present");

        // Status is read before and after moving motor 2 to MarkTwo, and the paper sensor pattern
        // must shift from 0,0,1,0 to 0,0,0,1. Motor 4 then moves, after which sensor 3 must report
        // no paper and the depth reading must be larger than before.
        var before = service.QueryStatus();
        service.SendMotorTo(2, MotorDestinations.MarkTwo);
        var atStapler = service.QueryStatus();
        service.SendMotorTo(4, MotorDestinations.MarkTwo);

        Assert.Equal(new[] { 0, 0, 1, 0 }, before.PaperSensors);
        Assert.Equal(new[] { 1, 1, 1 }, before.PresenceSensors);
        Assert.Equal(new[] { 0, 0, 0, 1 }, atStapler.PaperSensors);
        Assert.True(await service.WaitForPaperStatusChange(3, false));
        Assert.True(service.QueryStatus().DepthSensorMm > before.DepthSensorMm);
    }

    [Fact]
    public void BoardThatDoesNotAnswerGivesNullStatusAndFailedCommands()
    {
        using var pty = new PtyPair();
        var service = Open(pty.A);

        // Nothing is started on the other end of the pair, so the status query must return null
        // and the stapler command must throw.
        Assert.Null(service.QueryStatus(2));
        Assert.Throws<HardwareAccessException>(() => service.PowerStapler(true));
    }

    [Fact]
    public void UnopenablePortEndsInHardwareAccessException()
    {
        Assert.Throws<HardwareAccessException>(() => Open("/nonexistent/tty"));
    }
}
