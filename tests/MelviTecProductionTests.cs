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

    private int Printed() => Directory.Exists(_m.PrintedDir) ? Directory.GetFiles(_m.PrintedDir).Length : 0;

    [Fact]
    public async Task PrintDocumentPrintsOnAnEmptyTrayAndRefusesATrayWithPaper()
    {
        _m.Board.Person("take");
        var printed = Printed();

        await _m.Machine.PrintDocument(Document(), CancellationToken.None);

        Assert.Equal(printed + 1, Printed());
        Assert.Contains("STATUS 0 1 0 0", _m.Board.Person("status"));
        Assert.Contains("motors 0,2,3,1,1", _m.Board.Person("status"));
        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.PrintDocument(Document(), CancellationToken.None));
        Assert.Equal("Cuva nu este goala!", error.Message);
    }

    [Fact]
    public async Task PrintAndDepositPrintsStaplesAndEjectsTheDepositedDocuments()
    {
        _m.Board.Person("take");
        _m.Board.Person("deposit");
        _m.Board.Person("depth 10");
        var printed = Printed();

        await _m.Machine.PrintAndDeposit(Document(), CancellationToken.None);

        Assert.Equal(printed + 1, Printed());
        Assert.StartsWith("STATUS 0 0 0 0 0 0 0 ", _m.Board.Person("status"));
        Assert.Equal(12, _m.Machine.MeasureDocumentDepthMm());
        Assert.Contains("stapler 0", _m.Board.Person("status"));
    }

    [Fact]
    public async Task PrintAndDepositWithNothingDepositedFails()
    {
        _m.Board.Person("take");

        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.PrintAndDeposit(Document(), CancellationToken.None));
        Assert.Equal("Nu s-a depus niciun document!", error.Message);
    }

    [Fact]
    public async Task PaymentIsSavedOnceUnderItsVoucher()
    {
        var voucher = Guid.NewGuid().ToString();

        var paid = await _m.Machine.PayWithPos(12.34m, voucher, 946, CancellationToken.None);
        var read = _m.Machine.ReadPayment(voucher, CancellationToken.None);

        Assert.True(paid.Result);
        Assert.Equal(12.34m, paid.Amount);
        Assert.Equal(paid.RRN, read.RRN);
        Assert.Equal(paid.TransactionDate, read.TransactionDate);
        Assert.Equal(12.34m, read.Amount);
        await Assert.ThrowsAsync<HardwareAccessException>(() => _m.Machine.PayWithPos(1m, voucher, 946, CancellationToken.None));
    }

    [Fact]
    public async Task OpenDepositDoorWithPaperInTheTrayFails()
    {
        _m.Board.Person("deposit");

        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.OpenDepositDoor(CancellationToken.None));
        Assert.Equal("Nu se poate incepe procesul.Verificati cuva!", error.Message);
    }

    [Fact]
    public async Task SecondOperationWhileOneRunsFails()
    {
        var running = _m.Machine.CloseDepositDoor(CancellationToken.None);

        var error = await Assert.ThrowsAsync<HardwareOperationException>(() => _m.Machine.ResetMechanics(CancellationToken.None));
        Assert.Equal("Another operation is already in progress.", error.Message);
        await running;
    }
}
