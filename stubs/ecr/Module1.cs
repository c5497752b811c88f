// Stand-in for the native half of the POS terminal's ECR library (absent here): the module
// functions that soldetec's wrappers call, the payment module, the pinger, the response callback
// handle and the typed request and response structs. The payment module answers through Terminal.
// Compiled into the soldetec assembly.
using System;
using System.Threading;
using System.Threading.Tasks;
using dalsalin;

namespace soldetec
{
    internal unsafe struct ResponseCallback
    {
        private nint owner;
        public void construct(ResponseCallbackCs wrapper) => owner = Native.handle(wrapper);
        public void destruct() => Native.freeHandle(ref owner);
        private ResponseCallbackCs Owner => Native.target<ResponseCallbackCs>(owner);
        public void onComplete(TLVContainer* response) => Owner?.callOnComplete(response);
        public void onTimerUpdate(int timeout) => Owner?.callOnTimerUpdate(timeout);
        public void onInternalError(int resultType, sbyte* message) => Owner?.callOnInternalError(resultType, message);
    }

    /// <summary>
    /// Runs one transaction at a time on a worker: it opens the connection, reports the time left
    /// TimerUpdates times, TimerStep apart, then completes with the terminal's answer, or with a
    /// cancelled answer once cancel is called. Closing the connection calls the disconnect callback.
    /// </summary>
    internal unsafe struct PosModule
    {
        internal const int TimerUpdates = 3;
        internal static readonly TimeSpan TimerStep = TimeSpan.FromMilliseconds(400);

        private sealed class State
        {
            public readonly PSECRConnector* Connector;
            public nint DisconnectCallback;
            public Task Worker = Task.CompletedTask;
            public CancellationTokenSource Cancel = new();

            public State(PSECRConfig* config)
            {
                Connector = (PSECRConnector*)Native.@new((uint)sizeof(PSECRConnector));
                Connector->construct(config);
            }
        }

        private nint state;
        private State Module => Native.target<State>(state);

        public void construct(PSECRConfig* config) => state = Native.handle(new State(config));

        public void destruct()
        {
            var module = Module;
            module.Cancel.Cancel();
            module.Worker.Wait();
            close(module);
            module.Connector->destruct();
            Native.delete(module.Connector, (uint)sizeof(PSECRConnector));
            Native.freeHandle(ref state);
        }

        public void setDisconnectCallback(DisconnectCallback* callback) => Module.DisconnectCallback = (nint)callback;

        public void cancel() => Module.Cancel.Cancel();

        public int start(TLVContainer* request, ResponseCallback* callback)
        {
            var module = Module;
            if (!module.Worker.IsCompleted)
                return EcrConstantsCs.ResponsePosBusy;
            if (!module.Connector->isConnected() && module.Connector->open() != EcrConstantsCs.ResponseNoError)
                return EcrConstantsCs.ResponseConnectionError;

            module.Cancel = new CancellationTokenSource();
            var copy = (TLVContainer*)Native.@new((uint)sizeof(TLVContainer));
            copy->construct(ref *request);
            nint ownRequest = (nint)copy, client = (nint)callback;
            var token = module.Cancel.Token;
            module.Worker = Task.Run(() => run((TLVContainer*)ownRequest, (ResponseCallback*)client, token));
            return EcrConstantsCs.ResponseNoError;
        }

        private static void run(TLVContainer* request, ResponseCallback* callback, CancellationToken token)
        {
            var response = (TLVContainer*)Native.@new((uint)sizeof(TLVContainer));
            response->construct();
            for (var left = TimerUpdates; left > 0 && !token.IsCancellationRequested; --left)
            {
                callback->onTimerUpdate((int)(left * TimerStep.TotalMilliseconds));
                token.WaitHandle.WaitOne(TimerStep);
            }

            if (token.IsCancellationRequested)
                Terminal.cancelled(request, response);
            else
                Terminal.answer(request, response);
            request->destruct();
            Native.delete(request, (uint)sizeof(TLVContainer));
            callback->onComplete(response);
        }

        private static void close(State module)
        {
            if (!module.Connector->isConnected())
                return;
            module.Connector->close();
            if (module.DisconnectCallback != 0)
                ((DisconnectCallback*)module.DisconnectCallback)->onDisconnect();
        }
    }

    /// <summary>Watches the terminal's pings: the link counts as up while the last ping is within the timeout.</summary>
    internal unsafe struct Pinger
    {
        public int lastPingTime, pingTimeout;
        public bool enabled;
        public DisconnectCallback* disconnectCallback;
    }

    internal unsafe struct SaleRequest { public BaseRequest request; }
    internal unsafe struct SaleCashRequest { public BaseRequest request; }
    internal unsafe struct RefundRequest { public BaseRequest request; }
    internal unsafe struct VoidRequest { public BaseRequest request; }
    internal unsafe struct PreauthRequest { public BaseRequest request; }
    internal unsafe struct PreauthVoidRequest { public BaseRequest request; }
    internal unsafe struct ReportRequest { public BaseRequest request; }
    internal unsafe struct SaleResponse { public BaseResponse response; }
    internal unsafe struct SaleCashResponse { public BaseResponse response; }
    internal unsafe struct RefundResponse { public BaseResponse response; }
    internal unsafe struct VoidResponse { public BaseResponse response; }
    internal unsafe struct PreauthResponse { public BaseResponse response; }
    internal unsafe struct PreauthVoidResponse { public BaseResponse response; }
    internal unsafe struct SettleResponse { public BaseResponse response; }

    internal static unsafe class Module1
    {
        private static sbyte* version;

        public static sbyte* getVersion() => version == null ? version = Native.copy("1.0-standin") : version;

        public static PosModule* createPosModule(PSECRConfig* config)
        {
            var module = (PosModule*)Native.@new((uint)sizeof(PosModule));
            module->construct(config);
            return module;
        }

        public static void destroyPosModule(PosModule* module)
        {
            module->destruct();
            Native.delete(module, (uint)sizeof(PosModule));
        }

        public static int start(PosModule* module, TLVContainer* request, ResponseCallback* callback) => module->start(request, callback);
        public static void setDisconnectCallback(PosModule* module, DisconnectCallback* callback) => module->setDisconnectCallback(callback);
        public static void cancel(PosModule* module) => module->cancel();

        public static int setDisconnectCallBack(Pinger* pinger, DisconnectCallback* callback)
        {
            pinger->disconnectCallback = callback;
            return EcrConstantsCs.ResponseNoError;
        }

        private static int now() => Environment.TickCount / 1000;

        public static bool checkPingTime(Pinger* pinger) => now() - pinger->lastPingTime <= pinger->pingTimeout;
        public static int getLastPingTime(Pinger* pinger) => pinger->lastPingTime;
        public static void updateLastPingTime(Pinger* pinger, int time) => pinger->lastPingTime = time;
        public static void enablePing(Pinger* pinger, bool flag) => pinger->enabled = flag;
        public static bool getPingStatus(Pinger* pinger) => pinger->enabled;
        public static bool getIsConnectedAny(Pinger* pinger) => pinger->enabled && checkPingTime(pinger);
        public static int getPingTimeout(Pinger* pinger) => pinger->pingTimeout;
        public static void setPingTimeout(Pinger* pinger, int timeout) => pinger->pingTimeout = timeout;

        /// <summary>One ping round: a live link renews the ping time, a lapsed one reports the disconnect.</summary>
        public static void execute(Pinger* pinger)
        {
            if (!pinger->enabled)
                return;
            if (checkPingTime(pinger))
                pinger->lastPingTime = now();
            else if (pinger->disconnectCallback != null)
                pinger->disconnectCallback->onDisconnect();
        }

        public static long getAmount(SaleRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public static long getAmount(SaleCashRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public static long getAmount(RefundRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public static long getAmount(VoidRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public static long getAmount(PreauthRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public static long getAmount(PreauthVoidRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAmount, 0);
        public static uint getCurrency(SaleRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCurrency, 0);
        public static uint getCurrency(SaleCashRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCurrency, 0);
        public static uint getCurrency(RefundRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCurrency, 0);
        public static uint getCurrency(PreauthRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCurrency, 0);
        public static uint getCurrency(PreauthVoidRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCurrency, 0);
        public static long getCashback(SaleCashRequest* r) => r->request.tlv.getLong(EcrConstantsCs.TagAdditionalAmount, 0);
        public static uint getCode(VoidRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCode, 0);
        public static uint getCode(ReportRequest* r) => (uint)r->request.tlv.getLong(EcrConstantsCs.TagCode, 0);
        public static sbyte* getValue(VoidRequest* r) => r->request.tlv.getString(EcrConstantsCs.TagValue);
        public static sbyte* getValue(ReportRequest* r) => r->request.tlv.getString(EcrConstantsCs.TagValue);

        public static long getAmount(SaleResponse* r) => r->response.getAmount();
        public static long getAmount(SaleCashResponse* r) => r->response.getAmount();
        public static long getAmount(RefundResponse* r) => r->response.getAmount();
        public static long getAmount(VoidResponse* r) => r->response.getAmount();
        public static long getAmount(PreauthResponse* r) => r->response.getAmount();
        public static long getAmount(PreauthVoidResponse* r) => r->response.getAmount();
        public static long getCashback(SaleCashResponse* r) => r->response.tlv.getLong(EcrConstantsCs.TagAdditionalAmount, 0);
        public static sbyte* getReceipt(SaleResponse* r) => r->response.getReceipt();
        public static sbyte* getReceipt(SaleCashResponse* r) => r->response.getReceipt();
        public static sbyte* getReceipt(RefundResponse* r) => r->response.getReceipt();
        public static sbyte* getReceipt(VoidResponse* r) => r->response.getReceipt();
        public static sbyte* getReceipt(PreauthResponse* r) => r->response.getReceipt();
        public static sbyte* getReceipt(PreauthVoidResponse* r) => r->response.getReceipt();
        public static sbyte* getReceipt(SettleResponse* r) => r->response.getReceipt();
    }
}
