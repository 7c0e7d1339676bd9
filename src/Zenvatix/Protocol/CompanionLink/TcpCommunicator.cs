using telbetia;

namespace Zenvatix.Protocol.CompanionLink
{
    /// <summary>
    /// The session's connection over a TCPClient.
    /// </summary>
    internal class TcpCommunicator : S0
    {
        private readonly Crestron.SimplSharp.CrestronSockets.TCPClient client;

        public TcpCommunicator(Crestron.SimplSharp.CrestronSockets.TCPClient client)
        {
            this.client = client;
        }

        public void __n31ea628ae1ecca2ad8a33e08(byte[] data)
        {
            this.client.SendData(data, data.Length);
        }

        public bool __n31ea628ae1ecca2ad8a33e08()
        {
            return this.client.ClientStatus == Crestron.SimplSharp.CrestronSockets.SocketStatus.SOCKET_STATUS_CONNECTED;
        }
    }
}
