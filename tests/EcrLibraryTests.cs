using System;
using System.Threading.Tasks;
using HardwareAccess.Helpers;
using soldetec;

namespace Kiosk.Tests;

public class EcrLibraryTests
{
    private sealed class Callback : ResponseCallbackCs
    {
        public readonly TaskCompletionSource<TLVContainerCs> Completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public int TimerUpdates;
        public override void onComplete(TLVContainerCs response) => Completed.TrySetResult(response);
        public override void onTimerUpdate(int timeout) => TimerUpdates++;
        public override void onInternalError(int resultType, string message) => Completed.TrySetException(new Exception(message));
    }

    private static TLVContainerCs Sale(long amount, long crn)
    {
        var request = new TLVContainerCs();
        request.add((ushort)EcrConstantsCs.TagOperation, EcrConstantsCs.TrxSale);
        request.add((ushort)EcrConstantsCs.TagAmount, amount);
        request.add((ushort)EcrConstantsCs.TagCurrency, 946u);
        request.add((ushort)EcrConstantsCs.TagCrn, crn);
        return request;
    }

    [Fact]
    public void TagsComeBackThroughTheGettersAndCopiesAreIndependent()
    {
        using var container = Sale(1250, 77);
        container.add((ushort)EcrConstantsCs.TagResult, (byte)200);
        using var copy = new TLVContainerCs(container);
        container.clear();

        Assert.Equal("SALE", copy.getString((ushort)EcrConstantsCs.TagOperation));
        Assert.Equal(1250, copy.getLong((ushort)EcrConstantsCs.TagAmount));
        Assert.Equal("77", copy.getString((ushort)EcrConstantsCs.TagCrn));
        Assert.Equal(-56, copy.getLong((ushort)EcrConstantsCs.TagResult));
        Assert.Equal(-1, copy.getLong((ushort)EcrConstantsCs.TagOperation, -1));
        Assert.Null(container.getString((ushort)EcrConstantsCs.TagOperation));
        Assert.Equal(5, container.getLong((ushort)EcrConstantsCs.TagAmount, 5));
    }

    [Fact]
    public async Task SaleCompletesWithTheRequestsAmountAndCrn()
    {
        using var config = new PSECRConfigCs(1, "/dev/null");
        using var module = new PosModuleCs(config);
        using var callback = new Callback();
        using var request = Sale(4599, 123456);

        Assert.Equal(EcrConstantsCs.ResponseNoError, module.start(request, callback));
        using var response = await callback.Completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.True(callback.TimerUpdates > 0);
        Assert.Equal(1, response.getLong((ushort)EcrConstantsCs.TagResult));
        Assert.Equal(4599, response.getLong((ushort)EcrConstantsCs.TagAmount));
        Assert.Equal(123456, response.getLong((ushort)EcrConstantsCs.TagCrn));
        Assert.Equal(12, response.getString((ushort)EcrConstantsCs.TagRrn).Length);
    }

    [Fact]
    public async Task UnknownOperationIsRefusedAndSecondStartWhileRunningIsBusy()
    {
        using var config = new PSECRConfigCs(1, null);
        using var module = new PosModuleCs(config);
        using var callback = new Callback();
        using var request = new TLVContainerCs();
        request.add((ushort)EcrConstantsCs.TagOperation, EcrConstantsCs.TrxRefund);

        Assert.Equal(EcrConstantsCs.ResponseNoError, module.start(request, callback));
        Assert.Equal(EcrConstantsCs.ResponsePosBusy, module.start(request, callback));
        using var response = await callback.Completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(0, response.getLong((ushort)EcrConstantsCs.TagResult, -1));
        Assert.NotEqual("00", response.getString((ushort)EcrConstantsCs.TagResponseCode));
    }

    [Fact]
    public async Task CancelEndsARunningSaleAsCancelled()
    {
        using var config = new PSECRConfigCs(1, null);
        using var module = new PosModuleCs(config);
        using var callback = new Callback();
        using var request = Sale(100, 1);

        module.start(request, callback);
        module.cancel();
        using var response = await callback.Completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(0, response.getLong((ushort)EcrConstantsCs.TagResult, -1));
        Assert.Null(response.getString((ushort)EcrConstantsCs.TagRrn));
    }

    [Fact]
    public async Task DisconnectHandlerRunsWhenTheConnectionCloses()
    {
        var disconnected = false;
        using var disconnect = new DisconnectCallbackImpl(() => disconnected = true);
        using var callback = new Callback();
        using var config = new PSECRConfigCs(1, null);
        var module = new PosModuleCs(config);
        module.setDisconnectCallback(disconnect);
        using var request = Sale(100, 1);
        module.start(request, callback);
        (await callback.Completed.Task).Dispose();
        Assert.False(disconnected);

        module.Dispose();

        Assert.True(disconnected);
    }
}
