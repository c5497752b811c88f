/*
 * Calls the ProductionMachine's Machine object directly, without HTTP. The tests check that
 * operations refuse the wrong board state, stop on cancellation and reject a second operation
 * while one is still running. The fixture's Board and PrintedDir are shared across the class, so
 * the refusal tests set the board with Person before they act.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using HardwareAccess.Exceptions;
using Kiosk.Tests.Helpers;

namespace Kiosk.Tests;

public class MelviTecProductionTests : IClassFixture<ProductionMachine>
{
    private static readonly string Pdf = Path.Combine(AppContext.BaseDirectory, "Content", "Lorem_ipsum.pdf");
    private readonly ProductionMachine _m;

    public MelviTecProductionTests(ProductionMachine machine) => _m = machine;

    private static FileStream Document() => File.OpenRead(Pdf);

    /// <summary>
    /// Returns 0 while PrintedDir does not exist yet, so a count taken before the first print can
    /// still be compared.
    /// </summary>
    private int Printed() => Directory.Exists(_m.PrintedDir) ? Directory.GetFiles(_m.PrintedDir).Length : 0;

    [Fact]
    public async Task PrintDocumentRefusesATrayWithPaper()
    {
        _m.Board.Person("deposit");
        var printed = Printed();

        // The exact message is asserted. The unchanged printed count shows the refusal happens
        // before anything reaches the printer.
        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.PrintDocument(Document(), CancellationToken.None));

        Assert.Equal("Cuva nu este goala!", error.Message);
        Assert.Equal(printed, Printed());
    }

    [Fact]
    public async Task PrintAndDepositWithNothingDepositedFails()
    {
        _m.Board.Person("take");

        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.PrintAndDeposit(Document(), CancellationToken.None));
        Assert.Equal("Nu s-a depus niciun document!", error.Message);
    }

    [Fact]
    public async Task OpenDepositDoorWithPaperInTheTrayFails()
    {
        _m.Board.Person("deposit");

        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.OpenDepositDoor(CancellationToken.None));
        Assert.Equal("Nu se poate incepe procesul.Verificati cuva!", error.Message);
    }

    [Fact]
    public async Task ReadSignatureStopsWhenCancelledBeforeTheSignerConfirms()
    {
        // The token cancels after 200 ms, before any signer confirms. ThrowsAnyAsync accepts
        // OperationCanceledException or any subtype, such as TaskCanceledException.
        using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _m.Machine.ReadSignature(cancel.Token));
    }

    [Fact]
    public async Task SecondOperationWhileOneRunsFails()
    {
        // The close is started but not awaited, so it is still running when ResetMechanics is
        // called. It is awaited at the end so it completes before another test uses the shared
        // machine.
        var running = _m.Machine.CloseDepositDoor(CancellationToken.None);

        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.ResetMechanics(CancellationToken.None));
        Assert.Equal("Another operation is already in progress.", error.Message);
        await running;
    }
}
