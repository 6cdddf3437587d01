// Stand-in for Sockets.Plugin: a UDP socket that listens on a port, with broadcast enabled, through System.Net.Sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Sockets.Plugin.Abstractions;

namespace Sockets.Plugin.Abstractions
{
    public class UdpSocketMessageReceivedEventArgs : EventArgs
    {
        public UdpSocketMessageReceivedEventArgs(string remoteAddress, string remotePort, byte[] byteData)
        {
            RemoteAddress = remoteAddress;
            RemotePort = remotePort;
            ByteData = byteData;
        }

        public string RemoteAddress { get; private set; }

        public string RemotePort { get; private set; }

        public byte[] ByteData { get; private set; }
    }
}

namespace Sockets.Plugin
{
    /// <summary>
    /// Receives datagrams on every IPv4 address of the given port and raises MessageReceived for
    /// each; SendToAsync sends from the same socket.
    /// </summary>
    public class UdpSocketReceiver : IDisposable
    {
        UdpClient client;

        public event EventHandler<UdpSocketMessageReceivedEventArgs> MessageReceived;

        public Task StartListeningAsync(int port)
        {
            if (client != null)
            {
                throw new InvalidOperationException("Already listening.");
            }
            client = new UdpClient(new IPEndPoint(IPAddress.Any, port)) { EnableBroadcast = true };
            _ = ReceiveLoop(client);
            return Task.CompletedTask;
        }

        public Task StopListeningAsync()
        {
            client?.Dispose();
            client = null;
            return Task.CompletedTask;
        }

        public async Task SendToAsync(byte[] data, string address, int port)
        {
            if (client == null)
            {
                throw new InvalidOperationException("Not listening.");
            }
            await client.SendAsync(data, data.Length, new IPEndPoint(IPAddress.Parse(address), port));
        }

        public void Dispose()
        {
            StopListeningAsync();
        }

        async Task ReceiveLoop(UdpClient listener)
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await listener.ReceiveAsync();
                }
                catch (Exception)
                {
                    // The socket was closed.
                    return;
                }
                MessageReceived?.Invoke(this, new UdpSocketMessageReceivedEventArgs(result.RemoteEndPoint.Address.ToString(), result.RemoteEndPoint.Port.ToString(), result.Buffer));
            }
        }
    }
}
