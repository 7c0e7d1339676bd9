// Stand-in for the Crestron SDK's Crestron.SimplSharp.CrestronSockets namespace: a TCP client
// over a real socket, with only the members this project calls.
using System;
using System.Net;
using System.Net.Sockets;

namespace Crestron.SimplSharp.CrestronSockets
{
    /// <summary>
    /// ConnectToServer opens a new Socket and connects synchronously, and each ReceiveDataAsync
    /// starts one read into IncomingDataBuffer. OnReceived passes the byte count to the callback
    /// only while that socket is still current and connected. A read that ends with 0 bytes, or
    /// fails, closes the socket and sets LINK_LOST before the callback, then raises the status
    /// change after it. Handlers run through CrestronInvoke.Run, which logs a handler that throws
    /// instead of letting the exception escape.
    /// </summary>
    public enum SocketStatus
    {
        SOCKET_STATUS_NO_CONNECT,
        SOCKET_STATUS_CONNECTED,
        SOCKET_STATUS_CONNECT_FAILED,
        SOCKET_STATUS_LINK_LOST,
    }

    public enum SocketErrorCodes
    {
        SOCKET_OK,
        SOCKET_NOT_CONNECTED,
        SOCKET_CONNECTION_FAILED,
    }

    public delegate void TCPClientSocketStatusChangeEventHandler(TCPClient client, SocketStatus clientSocketStatus);

    public delegate void TCPClientReceiveCallback(TCPClient client, int numberOfBytesReceived, object userSpecifiedObject);

    public class TCPClient : IDisposable
    {
        private readonly IPEndPoint endPoint;
        private Socket socket;
        private SocketStatus status = SocketStatus.SOCKET_STATUS_NO_CONNECT;

        public TCPClient(IPEndPoint endPoint, int bufferSize)
        {
            this.endPoint = endPoint;
            this.IncomingDataBuffer = new byte[bufferSize];
        }

        /// <summary>Raised when the client connects and when the link drops or is closed.</summary>
        public event TCPClientSocketStatusChangeEventHandler SocketStatusChange;

        public byte[] IncomingDataBuffer { get; private set; }

        public SocketStatus ClientStatus
        {
            get { return this.status; }
        }

        public SocketErrorCodes ConnectToServer()
        {
            try
            {
                this.socket = new Socket(this.endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                this.socket.Connect(this.endPoint);
            }
            catch (SocketException)
            {
                this.ChangeStatus(SocketStatus.SOCKET_STATUS_CONNECT_FAILED);
                return SocketErrorCodes.SOCKET_CONNECTION_FAILED;
            }

            this.ChangeStatus(SocketStatus.SOCKET_STATUS_CONNECTED);
            return SocketErrorCodes.SOCKET_OK;
        }

        public SocketErrorCodes DisconnectFromServer()
        {
            if (this.status != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }

            this.socket.Close();
            this.ChangeStatus(SocketStatus.SOCKET_STATUS_NO_CONNECT);
            return SocketErrorCodes.SOCKET_OK;
        }

        /// <summary>
        /// Reads once into IncomingDataBuffer and then calls back with the count; a peer that
        /// closes gives the callback 0 bytes and then a status change.
        /// </summary>
        public SocketErrorCodes ReceiveDataAsync(TCPClientReceiveCallback callback, object userObject)
        {
            if (this.status != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }

            var current = this.socket;
            try
            {
                current.BeginReceive(this.IncomingDataBuffer, 0, this.IncomingDataBuffer.Length, SocketFlags.None, result => this.OnReceived(current, result, callback, userObject), null);
            }
            catch (Exception)
            {
                this.OnReceived(current, null, callback, userObject);
            }

            return SocketErrorCodes.SOCKET_OK;
        }

        private void OnReceived(Socket current, IAsyncResult result, TCPClientReceiveCallback callback, object userObject)
        {
            int count = 0;
            try
            {
                count = result == null ? 0 : current.EndReceive(result);
            }
            catch (Exception)
            {
            }

            // A socket that this client closed itself ends its read without a callback.
            if (current != this.socket || this.status != SocketStatus.SOCKET_STATUS_CONNECTED)
            {
                return;
            }

            if (count == 0)
            {
                current.Close();
                this.status = SocketStatus.SOCKET_STATUS_LINK_LOST;
            }

            CrestronInvoke.Run(state => callback(this, count, userObject), null);
            if (count == 0)
            {
                this.ChangeStatus(SocketStatus.SOCKET_STATUS_LINK_LOST);
            }
        }

        public SocketErrorCodes SendData(byte[] data, int length)
        {
            try
            {
                this.socket.Send(data, 0, length, SocketFlags.None);
                return SocketErrorCodes.SOCKET_OK;
            }
            catch (Exception)
            {
                return SocketErrorCodes.SOCKET_NOT_CONNECTED;
            }
        }

        private void ChangeStatus(SocketStatus newStatus)
        {
            this.status = newStatus;
            var handler = this.SocketStatusChange;
            if (handler != null)
            {
                CrestronInvoke.Run(state => handler(this, newStatus), null);
            }
        }

        public void Dispose()
        {
            if (this.socket != null)
            {
                this.socket.Close();
            }

            this.status = SocketStatus.SOCKET_STATUS_NO_CONNECT;
        }
    }
}
