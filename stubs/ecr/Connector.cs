// Stand-in for the native half of the POS terminal's ECR library (absent here): the connection
// settings, the connector and the callback handles through which native code reaches the managed
// wrappers. There is no terminal on a serial port here: Terminal answers in its place.
// Compiled into the soldetec assembly.
using System.Collections.Generic;
using System.Threading.Tasks;
using soldetec;

namespace dalsalin
{
    internal unsafe struct PSECRConfig
    {
        private int uuid, speed, dataBits, stopBits, port, mode;
        private sbyte* comName, parity, host;

        public void construct(int uuid, string comName, int speed, int dataBits, string parity, int stopBits)
        {
            this.uuid = uuid;
            this.comName = Native.copy(comName);
            this.speed = speed;
            this.dataBits = dataBits;
            this.parity = Native.copy(parity);
            this.stopBits = stopBits;
        }

        public void destruct()
        {
            Native.deleteArray(comName);
            Native.deleteArray(parity);
            Native.deleteArray(host);
            comName = parity = host = null;
        }

        public int getUuid() => uuid;
        public sbyte* getComName() => comName;
        public int getSpeed() => speed;
        public int getDataBits() => dataBits;
        public sbyte* getParity() => parity;
        public int getStopBits() => stopBits;
        public sbyte* getHost() => host;
        public int getPort() => port;
        public int getMode() => mode;
    }

    /// <summary>Handle of a TLVCallbackClientCs: its calls reach the managed wrapper.</summary>
    internal unsafe struct TLVCallbackClient
    {
        private nint owner;
        public void construct(TLVCallbackClientCs wrapper) => owner = Native.handle(wrapper);
        public void destruct() => Native.freeHandle(ref owner);
        public void onResponse(TLVContainer* response, int channelId) => Native.target<TLVCallbackClientCs>(owner)?.callOnResponse(response, channelId);
        public void onError(int errCode) => Native.target<TLVCallbackClientCs>(owner)?.callOnError(errCode);
    }

    internal unsafe struct TLVCallbackServer
    {
        private nint owner;
        public void construct(TLVCallbackServerCs wrapper) => owner = Native.handle(wrapper);
        public void destruct() => Native.freeHandle(ref owner);
        public void onResponse(TLVContainer* request, TLVContainer* response, int channelId) => Native.target<TLVCallbackServerCs>(owner)?.callOnResponse(request, response, channelId);
        public void onError(int errCode) => Native.target<TLVCallbackServerCs>(owner)?.callOnError(errCode);
    }

    internal unsafe struct DisconnectCallback
    {
        private nint owner;
        public void construct(DisconnectCallbackCs wrapper) => owner = Native.handle(wrapper);
        public void destruct() => Native.freeHandle(ref owner);
        public void onDisconnect() => Native.target<DisconnectCallbackCs>(owner)?.callOnDisconnect();
    }

    /// <summary>
    /// Connection to the terminal. Requests are answered by Terminal; a connector that is not open
    /// answers ResponseConnectionError.
    /// </summary>
    internal unsafe struct PSECRConnector
    {
        private sealed class State
        {
            public bool Open;
            public readonly Dictionary<int, nint> Clients = new();
            public readonly Dictionary<int, nint> Servers = new();
        }

        private nint state;
        private State Connection => Native.target<State>(state);

        public void construct(PSECRConfig* config) => state = Native.handle(new State());

        public void destruct()
        {
            close();
            Native.freeHandle(ref state);
        }

        public int open()
        {
            Connection.Open = true;
            return EcrConstantsCs.ResponseNoError;
        }

        public bool isConnected() => Connection.Open;

        public int close()
        {
            Connection.Open = false;
            return EcrConstantsCs.ResponseNoError;
        }

        public int execute(TLVContainer* request, TLVContainer* response, int channelId, int timeout)
        {
            if (!Connection.Open)
                return EcrConstantsCs.ResponseConnectionError;
            Terminal.answer(request, response);
            return EcrConstantsCs.ResponseNoError;
        }

        /// <summary>The answer arrives on a worker thread, in a container the callback's wrapper owns.</summary>
        public void execute(TLVContainer* request, TLVCallbackClient* callback, int channelId, int timeout)
        {
            if (!Connection.Open)
            {
                callback->onError(EcrConstantsCs.ResponseConnectionError);
                return;
            }
            var response = (TLVContainer*)Native.@new((uint)sizeof(TLVContainer));
            response->construct();
            Terminal.answer(request, response);
            nint client = (nint)callback, answer = (nint)response;
            Task.Run(() => ((TLVCallbackClient*)client)->onResponse((TLVContainer*)answer, channelId));
        }

        public int setTLVCallBack(TLVCallbackClient* callback, int channelId)
        {
            Connection.Clients[channelId] = (nint)callback;
            return EcrConstantsCs.ResponseNoError;
        }

        public int setTLVCallBack(TLVCallbackServer* callback, int channelId)
        {
            Connection.Servers[channelId] = (nint)callback;
            return EcrConstantsCs.ResponseNoError;
        }
    }
}
