using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace HardwareAccess.Services.Scanner
{
    /// <summary>
    /// Client used for the communication between the WIA service and the wrapper of the scanners.
    /// </summary>
    class TCPClient
    {
        /// <summary>
        /// Private class used to manage the packets that are send between WIA and the wrapper.
        /// </summary>
        private class Packet
        {
            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="size">The size of the packet that needs to be send.</param>
            public Packet(int size)
            {
                buffer = new byte[size];
            }

            /// <summary>
            /// One type byte followed by a 4-byte payload length.
            /// </summary>
            public static readonly int HeaderSize = 5;

            public  byte[] buffer; //The packet content.
            public int bufferPos; //Current buffer position.
            public Guid UserId { get; set; } //User identification.
            public PacketType type; //The packet type

            /// <summary>
            /// Used to get the type of the packet recieved.
            /// </summary>
            /// <param name="val"></param>
            /// <returns>The type of the packet.</returns>
            public static PacketType getMessageType(int val) {
                // Values that match no PacketType member become Unknown, which the read loop
                // treats as a header again.
                foreach (var type in Enum.GetValues(typeof(PacketType)).Cast<PacketType>())
                {
                    if ((int)type == val)
                        return type;
                }

                return PacketType.Unknown;
            }

            /// <summary>
            /// Method that disposes of the packet.
            /// </summary>
            public void Dispose()
            {
                buffer = null;
            }
        }


        
        private readonly ILogger logger;

        private Socket serverConnectionSocket;//TCP Socket for communication.
        private bool shutDownClient;//Flag used to indicate client console shutdown

        /// <summary>
        /// Event that is invoked when a message is received from the wrapper.
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceivedEvent;
        /// <summary>
        /// Event that is invoked when the connection to the wrapper is successful.
        /// </summary>
        public event EventHandler ConnectedEvent;
        /// <summary>
        /// Event invoked when there is a problem with the connection to the wrapper.
        /// </summary>
        public event EventHandler ConnectErrorEvent;

        public TCPClient(ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Method used to check if there is connection with the wrapper.
        /// </summary>
        public bool Connected
        {
            get
            {
                if (serverConnectionSocket == null || !serverConnectionSocket.Connected)
                {
                    return false;
                } 
                 
                return true;
            }
        }

        /// <summary>
        /// Method used to connect to the wrapper.
        /// </summary>
        public void ConnectToServer()
        {
            if (shutDownClient) 
                return;
            // Connecting runs on a worker task so the caller is not blocked; the outcome is
            // reported only through ConnectedEvent or ConnectErrorEvent.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var endPoint = new IPEndPoint(IPAddress.Loopback, 7575);
                    serverConnectionSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    serverConnectionSocket.Connect(endPoint);
                    var packet = new Packet(Packet.HeaderSize);
                    // The first read is always a header, so the buffer is exactly HeaderSize
                    // bytes.
                    serverConnectionSocket.BeginReceive(packet.buffer, 0, Packet.HeaderSize, 0, ReadCallback, packet);
                    ConnectedEvent?.Invoke(this, EventArgs.Empty);
                    logger.LogDebug("Client Connected");
                }
                catch (Exception e)
                {
                    logger.LogDebug("Scanner connection error " + e.StackTrace + " " + e.Message);
                    serverConnectionSocket?.Close();
                    ConnectErrorEvent?.Invoke(this, EventArgs.Empty);
                }
            }
            );
        }

        /// <summary>
        /// Method used to disconnect from the wrapper/
        /// </summary>
        public void shutDown()
        {
            logger.LogDebug("Client shutDown");
            if (serverConnectionSocket != null && serverConnectionSocket.Connected)
            {
                serverConnectionSocket.Shutdown(SocketShutdown.Both);
            }
            serverConnectionSocket?.Close();
            // Once set, ConnectToServer does nothing, so this client cannot reconnect.
            shutDownClient = true;
            serverConnectionSocket = null;
        }

        /// <summary>
        /// Callback method used to receive the messages from the wrapper.
        /// </summary>
        /// <param name="ar"></param>
        public void ReadCallback(IAsyncResult ar) {
		    var packet = (Packet)ar.AsyncState;
            // Reads arriving after shutDown has cleared or closed the socket are dropped without
            // calling EndReceive.
            if (serverConnectionSocket == null || !serverConnectionSocket.Connected) {
			    return;
            }
            var len = serverConnectionSocket.EndReceive(ar, out var receiveErrorCode);
		    if(receiveErrorCode != SocketError.Success) {
			    // A receive error is treated the same as the peer closing the connection.
			    len = 0;
		    }
		    if(len == 0)	 {
			    //we have disconnected
			    shutDown();
			    return;
		    }
		    // A short read means the buffer is not full yet, so the next receive continues at
		    // bufferPos for the remaining bytes; a packet is handled only when the buffer is
		    // exactly full.
		    if(len + packet.bufferPos != packet.buffer.Length) {
			    packet.bufferPos += len;
                if(serverConnectionSocket != null) {
                    serverConnectionSocket.BeginReceive(packet.buffer, packet.bufferPos, packet.buffer.Length - packet.bufferPos, 0, ReadCallback, packet);
                }
		    }
		    else if(packet.type != PacketType.Unknown ) {
                MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { MessageString = Encoding.UTF8.GetString(packet.buffer) });
			    if(serverConnectionSocket != null) {
                    var newPacket = new Packet(Packet.HeaderSize);
                    serverConnectionSocket.BeginReceive(newPacket.buffer, 0, Packet.HeaderSize, 0, ReadCallback, newPacket);
			    }
		    }   else {
                // Otherwise the filled buffer is a header: byte 0 is the type and bytes 1 to 4 are
                // the payload length, in the machine's byte order as used by BitConverter.
                var packetSize = BitConverter.ToInt32(packet.buffer, 1);
                // A negative length cannot size a buffer, so the connection is closed instead of
                // reading on.
                if(packetSize < 0) {
                    logger.LogDebug("Scanner packet with invalid size " + packetSize);
                    shutDown();
                    return;
                }
                // An empty payload has no bytes to receive: it is delivered at once and the next
                // header is read.
                if(packetSize == 0 && serverConnectionSocket != null) {
                    if(Packet.getMessageType(packet.buffer[0]) != PacketType.Unknown)
                        MessageReceivedEvent?.Invoke(this, new MessageReceivedEventArgs { MessageString = string.Empty });
                    var headerPacket = new Packet(Packet.HeaderSize);
                    serverConnectionSocket.BeginReceive(headerPacket.buffer, 0, Packet.HeaderSize, 0, ReadCallback, headerPacket);
                    return;
                }
                if(serverConnectionSocket != null) {
                    var newPacket = new Packet(packetSize);
                    // The payload buffer carries the type from the header, which is what routes it
                    // to the payload branch once it is full.
                    newPacket.type = Packet.getMessageType(packet.buffer[0]);
                    serverConnectionSocket.BeginReceive(newPacket.buffer, 0, newPacket.buffer.Length, 0, ReadCallback, newPacket);
			    }
		    }
	    }

        /// <summary>
        /// Method used to send a message to the wrapper.
        /// </summary>
        /// <param name="message">The message that needs to be send.</param>
        internal void sendMessage(string message)
        {
            logger.LogDebug("Client sendMessage " + message);
            var data = Encoding.UTF8.GetBytes(message);
            // The length is the UTF-8 byte count, not the character count, so multi-byte
            // characters are sized correctly.
            var sendData = new byte[data.Length + Packet.HeaderSize];
            var lengthBytes = BitConverter.GetBytes(data.Length);
            
            // Frame layout is one type byte and a 4-byte length, then the UTF-8 bytes; "hi" gives
            // 01 02 00 00 00 68 69 on a little-endian machine.
            sendData[0] = (int)PacketType.Message;
            sendData[1] = lengthBytes[0];
            sendData[2] = lengthBytes[1];
            sendData[3] = lengthBytes[2];
            sendData[4] = lengthBytes[3];
            Buffer.BlockCopy(data, 0, sendData, Packet.HeaderSize, data.Length);
            serverConnectionSocket.Send(sendData);
        }

        enum PacketType
        {
            Unknown = 0,
            Message = 1
        };
    }
}
