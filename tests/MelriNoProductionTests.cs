/*
 * Drives a running MelriNoProcess over HTTP through the shared ProductionService fixture, checking
 * the Machine and Debug endpoints end to end against the feeder folder, the Board, the
 * printed-file count and the requests the Cms object records. xUnit creates one fixture instance
 * for the whole class, so board state, feeder files and the Cms queue carry over from one test to
 * the next. For that reason most tests first set the board with Person commands, take a printed
 * count, or empty the Cms queue before they act. Json and Upload resolve through the static import
 * of ProductionService.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Kiosk.Tests.Helpers;
using static Kiosk.Tests.Helpers.ProductionService;

namespace Kiosk.Tests;

public class MelriNoProductionTests : IClassFixture<ProductionService>
{
    /// <summary>
    /// Folder beside the test binaries that holds the input files: an image that is copied into the
    /// feeder, and a PDF that is uploaded.
    /// </summary>
    private static readonly string Content = Path.Combine(AppContext.BaseDirectory, "Content");
    private readonly ProductionService _p;

    public MelriNoProductionTests(ProductionService production) => _p = production;

    /// <summary>
    /// Every request in this class goes through this process, either by its Client or by its Post
    /// helper.
    /// </summary>
    private MelriNoProcess S => _p.Service;

    [Fact]
    public async Task MachineCodeNeedsTheApiKey()
    {
        // The request made through S.Client must pass the key check. The hand-built request below
        // carries a wrong X-API-KEY and must be answered with 401.
        var code = await Json(S.Client.GetAsync("Machine/MachineCode"));
        using var anonymous = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, "Machine/MachineCode");
        anonymous.Headers.Add("X-API-KEY", "wrong");

        // The machine code is Base64 that decodes to exactly 32 bytes.
        Assert.Equal(32, Convert.FromBase64String(code.GetProperty("machineCode").GetString()).Length);
        Assert.Equal(HttpStatusCode.Unauthorized, (await S.Client.SendAsync(anonymous)).StatusCode);
    }

    [Fact]
    public async Task ScanDocumentReturnsTheFeedersPages()
    {
        // The scan must return both pages with a.jpg first. Each content field must be the Base64
        // form of that file's bytes.
        File.WriteAllBytes(Path.Combine(_p.Feeder, "a.jpg"), new byte[] { 1, 2 });
        File.WriteAllBytes(Path.Combine(_p.Feeder, "b.jpg"), new byte[] { 3 });

        var result = await Json(S.Post("Machine/ScanDocument"));

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(new[] { "AQI=", "Aw==" }, result.GetProperty("data").EnumerateArray().Select(f => f.GetProperty("content").GetString()));
    }

    [Fact]
    public async Task ScanIdentityCardReadsTheCard()
    {
        // The processed image is deleted before the scan, so the last assertion proves that
        // reading the card leaves no such file in OutputDir.
        var processedImage = Path.Combine(MelriNoProcess.OutputDir, "MyFile2.bmp");
        File.Delete(processedImage);
        // The asserted identity number and names are what the service must read from this image.
        File.Copy(Path.Combine(Content, "run.jpg"), Path.Combine(_p.Feeder, "card.jpg"));

        var card = (await Json(S.Post("Machine/ScanIdentityCard"))).GetProperty("data").GetProperty("readInformation");

        Assert.Equal("1850101401238", card.GetProperty("identityNumber").GetString());
        Assert.Equal("POPESCU", card.GetProperty("familyName").GetString());
        Assert.Equal("ANDREI", card.GetProperty("otherNames").GetString());
        Assert.False(File.Exists(processedImage));
    }

    [Fact]
    public async Task PaymentResultIsReadBackByVoucherAndAVoucherIsPaidOnce()
    {
        // A fresh voucher keeps this test independent of any payment an earlier test made on the
        // shared service.
        var voucher = Guid.NewGuid().ToString("N");

        // The same voucher is used three times: pay, read the result back, then pay again with a
        // different amount. The second payment must come back with isSuccess false.
        var paid = (await Json(S.Post($"Machine/PayWithPos?amount=99.95&voucherNumber={voucher}"))).GetProperty("data").GetProperty("posResponse");
        var read = (await Json(S.Post($"Machine/GetPosPaymentResult?voucherNumber={voucher}"))).GetProperty("data").GetProperty("posResponse");
        var again = await Json(S.Post($"Machine/PayWithPos?amount=1&voucherNumber={voucher}"));

        Assert.True(paid.GetProperty("result").GetBoolean());
        Assert.Equal(99.95m, read.GetProperty("amount").GetDecimal());
        // Matching rrn values tie the read-back result to this payment and not to some other one.
        Assert.Equal(paid.GetProperty("rrn").GetString(), read.GetProperty("rrn").GetString());
        Assert.False(again.GetProperty("isSuccess").GetBoolean());
    }

    [Fact]
    public async Task ReadSignatureReturnsThePadsPng()
    {
        var signature = (await Json(S.Post("Machine/ReadSignature"))).GetProperty("data");

        Assert.EndsWith(".png", signature.GetProperty("fileName").GetString());
        Assert.Equal("PNG", Encoding.ASCII.GetString(signature.GetProperty("content").GetBytesFromBase64(), 1, 3));
    }

    [Fact]
    public async Task DepositDoorOpensAndCloses()
    {
        // The board is shared, so this test sets it first. Person with "status" returns the
        // board's status text, which the assertions compare as plain strings.
        _p.Board.Person("take");

        Assert.True((await Json(S.Post("Machine/OpenDepositDoor"))).GetProperty("isSuccess").GetBoolean());
        Assert.Contains("motors 0,2,3,1,1", _p.Board.Person("status"));
        Assert.True((await Json(S.Post("Machine/CloseDepositDoor"))).GetProperty("isSuccess").GetBoolean());
        Assert.Contains("motors 0,1,3,1,1 power 0,0,0,0,0", _p.Board.Person("status"));
    }

    [Fact]
    public async Task PrintDocumentPrintsAPdfAndRefusesOtherFiles()
    {
        _p.Board.Person("take");
        // The count is taken before both uploads, so printed + 1 proves that the PDF printed once
        // and the text file printed nothing.
        var printed = _p.Printed();

        var text = await Json(S.Post("Machine/PrintDocument", Upload("note.txt", Encoding.ASCII.GetBytes("hi"))));
        var pdf = await Json(S.Post("Machine/PrintDocument", Upload("doc.pdf", File.ReadAllBytes(Path.Combine(Content, "Lorem_ipsum.pdf")))));

        Assert.Equal("Expecting PDF file", text.GetProperty("errorMessage").GetString());
        Assert.True(pdf.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(printed + 1, _p.Printed());
    }

    [Fact]
    public async Task PrintAndDepositStaplesEjectsAndTellsTheCmsOfTheFillStatus()
    {
        // The board is put into the take, deposit and depth 79 state. The Cms queue is then
        // emptied so that the later search sees only notifications sent by this call.
        _p.Board.Person("take");
        _p.Board.Person("deposit");
        _p.Board.Person("depth 79");
        var printed = _p.Printed();
        while (_p.Cms.Received.TryTake(out _)) { }

        var result = await Json(S.Post("Machine/PrintAndDeposit", Upload("cover.pdf", File.ReadAllBytes(Path.Combine(Content, "Lorem_ipsum.pdf")))));

        Assert.True(result.GetProperty("isSuccess").GetBoolean());
        Assert.Equal(printed + 1, _p.Printed());
        // The depth of 79 set above must show up as 81 just before the motor list in the status
        // text after the run.
        Assert.StartsWith("STATUS 0 0 0 0 0 0 0 ", _p.Board.Person("status"));
        Assert.Contains(" 81 motors", _p.Board.Person("status"));
        // The deposit must produce a notifications request whose body reports the fill status as
        // almost.
        Assert.Contains(_p.Cms.Received.ToArray(), r => r.Path == "notifications" && r.Body.Contains("\"fill_status\":\"almost\""));
    }

    [Fact]
    public async Task ProximityPresenceFollowsThePerson()
    {
        _p.Board.Person("present");
        // Both presence checks run between StartProximityTimer and StopProximityTimer. Each check
        // answers with a bare JSON string that follows the last present or away command.
        Assert.Equal(HttpStatusCode.OK, (await S.Post("Machine/StartProximityTimer")).StatusCode);
        var present = await Json(S.Post("Machine/CheckProximityPresence"));
        _p.Board.Person("away");
        var absent = await Json(S.Post("Machine/CheckProximityPresence"));
        Assert.Equal(HttpStatusCode.OK, (await S.Post("Machine/StopProximityTimer")).StatusCode);

        Assert.Equal("Present", present.GetString());
        Assert.Equal("Absent", absent.GetString());
    }

    [Fact]
    public async Task MeasureDocumentDepthReadsTheDepthSensor()
    {
        // The value given to the board must come back unchanged as measuredDepth.
        _p.Board.Person("depth 37");

        var depth = await Json(S.Post("Machine/MeasureDocumentDepth"));

        Assert.Equal(37, depth.GetProperty("measuredDepth").GetInt32());
    }

    [Fact]
    public async Task ResetMechanicsAndTestStopMotorDriveTheBoard()
    {
        _p.Board.Person("take");

        // The index is zero-based: index=3 sets the fourth entry of the power list to 1, which
        // gives 0,0,0,1,0.
        Assert.True((await Json(S.Post("Machine/ResetMechanics"))).GetProperty("isSuccess").GetBoolean());
        Assert.Contains("motors 0,1,1,1,1 power 0,0,0,0,0", _p.Board.Person("status"));
        Assert.Equal(HttpStatusCode.OK, (await S.Post("Machine/TestStopMotor?index=3")).StatusCode);
        Assert.Contains("power 0,0,0,1,0", _p.Board.Person("status"));
    }

    [Fact]
    public async Task DebugTestMethodEncryptsWithTheCmsKeyAndNeedsTheApiKey()
    {
        // The body is Base64 ciphertext of the ipAddress argument. Below, it is decrypted with
        // AES-CBC using a 32-byte UTF-8 key (AES-256) and a 16-byte UTF-8 IV, with the default
        // PKCS7 padding.
        var encrypted = await (await S.Post("Debug/TestMethod?ipAddress=192.168.1.20")).Content.ReadAsStringAsync();
        using var anonymous = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "Debug/TestMethod?ipAddress=192.168.1.20");
        anonymous.Headers.Add("X-API-KEY", "wrong");

        Assert.Equal(HttpStatusCode.Unauthorized, (await S.Client.SendAsync(anonymous)).StatusCode);

        using var aes = Aes.Create();
        aes.Key = Encoding.UTF8.GetBytes("kiosk-cms-aes-key-for-local-test");
        aes.IV = Encoding.UTF8.GetBytes("kiosk-cms-iv-16b");
        Assert.Equal("192.168.1.20", Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encrypted), aes.IV)));
    }

    [Fact]
    public async Task SendFillStatusReachesTheCms()
    {
        // The fillStatus value is sent as Full but must appear in the notification body in
        // lowercase.
        Assert.Equal(HttpStatusCode.OK, (await S.Post("Debug/SendFillStatus?fillStatus=Full")).StatusCode);

        Assert.Contains(_p.Cms.Received.ToArray(), r => r.Path == "notifications" && r.Body.Contains("\"fill_status\":\"full\""));
    }

    [Fact]
    public async Task SendWindowMessageToAnUnknownWindowIsABadRequest()
    {
        // A window title that matches nothing must make the endpoint answer 400, not 500.
        var response = await S.Post("Debug/SendWindowMessage?windowTitle=nowhere&message=CloseWindow");

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public void StatusJobSendsTheMachineCodeToTheCms()
    {
        // The periodic job is awaited for up to 60 seconds. Each TryTake waits at most 5 seconds
        // and discards requests for other paths. The loop stops at the deadline, after a 5-second
        // gap with nothing queued (TryTake then sets received to default), or at the first
        // machine-code request. Only in that last case do the assertions hold.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        (string Path, string Body) received = default;
        while (DateTime.UtcNow < deadline && _p.Cms.Received.TryTake(out received, TimeSpan.FromSeconds(5)) && received.Path != "machine-code") { }

        Assert.Equal("machine-code", received.Path);
        Assert.Contains("\"sender_hash\":", received.Body);
    }

    [Fact]
    public async Task SwaggerIsOffWhenShowSwaggerIsNotSet()
    {
        // With ShowSwagger unset, the Swagger page must not be served at all.
        Assert.Equal(HttpStatusCode.NotFound, (await S.Client.GetAsync("swagger/index.html")).StatusCode);
    }
}
