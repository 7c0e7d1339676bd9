/*
 * Adapts a Crestron TCPClient to IFrameConnection: Send writes the whole array through the client,
 * and IsConnected is true only while the client reports its socket connected.
 */
using telbetia;

namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// The session's connection over a TCPClient.
    /// </summary>
    internal class TcpCommunicator : IFrameConnection
    {
        private readonly Crestron.SimplSharp.CrestronSockets.TCPClient client;

        public TcpCommunicator(Crestron.SimplSharp.CrestronSockets.TCPClient client)
        {
            this.client = client;
        }

        public void Send(byte[] data)
        {
            this.client.SendData(data, data.Length);
        }

        public bool IsConnected()
        {
            return this.client.ClientStatus == Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED;
        }
    }
}
