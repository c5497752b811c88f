/*
 * Calls PosPaymentService.Pay with different PosTimeout values. The tests check the fields of an
 * approved PosMessage, a declined payment, and the exception when the terminal does not answer in
 * time.
 */
using System;
using System.Threading.Tasks;
using HardwareAccess.Domain;
using HardwareAccess.Exceptions;
using HardwareAccess.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace Kiosk.Tests;

public class PosPaymentServiceTests
{
    private static PosPaymentService Service(TimeSpan timeout)
        => new(new HardwareConfiguration { PosTimeout = timeout }, NullLogger<PosPaymentService>.Instance);

    [Fact]
    public async Task PayReturnsTheTerminalsAnswerForTheRequest()
    {
        // The window runs from one second before the call to one second after it, so the date
        // parsed from the answer must fall inside the call's time span. An empty PosMessage must
        // parse to null.
        var before = DateTime.Now.AddSeconds(-1);

        var message = await Service(TimeSpan.FromSeconds(15)).Pay(2550, 987654321, 946);

        Assert.True(message.Result);
        Assert.Equal("SALE", message.Operation);
        Assert.Equal(2550, message.Amount);
        Assert.Equal(946, message.Currency);
        Assert.Equal(987654321, message.CRN);
        Assert.Equal(12, message.TlvObject.RRN.Length);
        Assert.True(message.TlvObject.IsContactless);
        var date = PosPaymentService.DateAndTimeToDateTime(message);
        Assert.InRange(date.Value, before, DateTime.Now.AddSeconds(1));
        Assert.Null(PosPaymentService.DateAndTimeToDateTime(new PosMessage()));
    }

    [Fact]
    public async Task DeclinedPaymentComesBackWithoutResult()
    {
        // An amount of 0 is declined: Result is false and no RRN is set.
        var message = await Service(TimeSpan.FromSeconds(15)).Pay(0, 1, 946);

        Assert.False(message.Result);
        Assert.Null(message.TlvObject.RRN);
    }

    [Fact]
    public async Task TerminalThatDoesNotAnswerInTimeEndsInHardwareAccessException()
    {
        // A 100 ms timeout is shorter than the terminal's answer takes, so Pay must throw with
        // this text in the message.
        var error = await Assert.ThrowsAsync<HardwareAccessException>(() => Service(TimeSpan.FromMilliseconds(100)).Pay(100, 1, 946));
        Assert.Contains("did not answer in time", error.Message);
    }
}
