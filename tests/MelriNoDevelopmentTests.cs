/*
 * Checks MelriNo in Development, where machine calls are answered from sample data. All tests in
 * the class share one service process provided by the DevelopmentService class fixture. Each test
 * posts to a Machine endpoint, unwraps the response with Json (which fails on a non-success
 * status), and compares the result with the sample files in the service's Content folder or with
 * known values.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Kiosk.Tests.Helpers;
using static Kiosk.Tests.Helpers.ProductionService;

namespace Kiosk.Tests;

/// <summary>
/// Used as an xunit class fixture: one process is started for all tests in the class and disposed
/// after the last one.
/// </summary>
public sealed class DevelopmentService : IDisposable
{
    public MelriNoProcess Service { get; } = new("Development");
    public void Dispose() => Service.Dispose();
}

public class MelriNoDevelopmentTests : IClassFixture<DevelopmentService>
{
    private static readonly string Content = Path.Combine(MelriNoProcess.OutputDir, "Content");
    private readonly MelriNoProcess S;

    public MelriNoDevelopmentTests(DevelopmentService development) => S = development.Service;

    [Fact]
    public async Task ScanDocumentReturnsTheSamplePages()
    {
        // Each page arrives as an element of data whose content is base64.
        var pages = (await Json(S.Post("Machine/ScanDocument"))).GetProperty("data").EnumerateArray().ToArray();

        // Two pages are expected, and the second must equal DocumentScan.jpg byte for byte.
        Assert.Equal(2, pages.Length);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Content, "DocumentScan.jpg")), pages[1].GetProperty("content").GetBytesFromBase64());
    }

    [Fact]
    public async Task ScanIdentityCardReadsTheSampleCard()
    {
        var card = (await Json(S.Post("Machine/ScanIdentityCard"))).GetProperty("data").GetProperty("readInformation");

        Assert.Equal("1850101401238", card.GetProperty("identityNumber").GetString());
        Assert.True(card.GetProperty("isIdentityNumberValid").GetBoolean());
    }

    [Fact]
    public async Task PaymentResultIsReadBackByVoucher()
    {
        // A fresh voucher on every run keeps a result stored by an earlier run from being read
        // back.
        var voucher = Guid.NewGuid().ToString("N");

        var paid = (await Json(S.Post($"Machine/PayWithPos?amount=5&voucherNumber={voucher}"))).GetProperty("data").GetProperty("posResponse");
        var read = (await Json(S.Post($"Machine/GetPosPaymentResult?voucherNumber={voucher}"))).GetProperty("data").GetProperty("posResponse");

        Assert.True(paid.GetProperty("result").GetBoolean());
        Assert.Equal(paid.GetProperty("rrn").GetString(), read.GetProperty("rrn").GetString());
        // Checks that the amount 5 sent with the payment comes back unchanged from the stored
        // result.
        Assert.Equal(5m, read.GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task ReadSignatureReturnsTheSampleSignature()
    {
        var signature = (await Json(S.Post("Machine/ReadSignature"))).GetProperty("data");

        Assert.Equal(File.ReadAllBytes(Path.Combine(Content, "SampleSignature.png")), signature.GetProperty("content").GetBytesFromBase64());
    }

    [Fact]
    public async Task StopAllOperationsCancelsTheRunningOperation()
    {
        // Not awaited yet: the reset runs while a 1 s delay passes, so StopAllOperations reaches a
        // running operation.
        var running = Json(S.Post("Machine/ResetMechanics"));
        await Task.Delay(1000);

        await S.Post("Machine/StopAllOperations");
        var result = await running;

        // The cancellation still arrives as a success status, because Json would throw otherwise.
        // The cancel text is carried in errorMessage.
        Assert.Equal("Operation has been canceled.", result.GetProperty("errorMessage").GetString());
    }

    [Fact]
    public async Task SwaggerUiIsShown()
    {
        Assert.Equal(HttpStatusCode.OK, (await S.Client.GetAsync("swagger/index.html")).StatusCode);
    }
}
