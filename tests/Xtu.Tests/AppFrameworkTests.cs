using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Intel.AppFramework;
using Intel.AppFramework.Protocol;
using Intel.AppFramework.WhiteCreek;
using Xunit;

namespace Xtu.Tests
{
    /// <summary>
    /// The test plays the remote device on a loopback port given to the pairing through the REMOTE_DEVICE setting.
    /// </summary>
    public class AppFrameworkTests
    {
        private static NetworkStream PairWithDevice(Action<IConnectingClient> onKey, Action<IClient> subscribe, out TcpClient device)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Environment.SetEnvironmentVariable("REMOTE_DEVICE", "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            var pairing = WcClientFactory.Create(out var client);
            subscribe(client);
            pairing.Pairing += onKey;
            pairing.StartPairing();
            device = listener.AcceptTcpClient();
            listener.Stop();
            var stream = device.GetStream();
            stream.ReadTimeout = 5000;
            ReadHex(stream, 6);
            stream.WriteByte((byte)'Y');
            return stream;
        }

        private static string ReadHex(NetworkStream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                Assert.NotEqual(0, got = stream.Read(data, read, count - read));
            }

            return BitConverter.ToString(data);
        }

        [Fact]
        public void PairsAndExchangesContentAndInvocationsOverLoopback()
        {
            var invokes = new BlockingCollection<string>();
            var disconnects = 0;
            IClient client = null;
            var stream = PairWithDevice(p => p.AcceptConnection(), c =>
            {
                client = c;
                c.ReceivedInterfaceContentRequest += s =>
                {
                    s.SendInterfaceContent("<ui/>", new[] { new ContentFile { FileName = "a.js", Content = new byte[] { 1, 2, 3 } } });
                    s.InvokeScript("go()");
                };
                c.ReceivedInvokeRequest += (s, args) => invokes.Add(string.Join(",", args));
                c.Disconnected += s => Interlocked.Increment(ref disconnects);
            }, out var device);
            using (device)
            {
                Assert.Equal('A', stream.ReadByte());

                // An unknown op code with a payload is skipped; the content request's header comes in two pieces.
                stream.Write(new byte[] { 0x0A, 0, 0, 2, 0, 0, 0, 1, 9, 0x0A, 0, 0 }, 0, 12);
                Thread.Sleep(50);
                stream.Write(new byte[] { 1, 0, 0, 0, 0 }, 0, 5);
                Assert.Equal("0A-00-00-03-00-00-00-1C-00-00-00-05-3C-75-69-2F-3E-00-00-00-01-00-00-00-04-61-2E-6A-73-00-00-00-03-01-02-03", ReadHex(stream, 36));
                Assert.Equal("0B-00-00-01-00-00-00-08-00-00-00-04-67-6F-28-29", ReadHex(stream, 16));

                // Three arguments announced, two given: the two are passed on.
                var invoke = new byte[] { 0x0B, 0, 0, 2, 0, 0, 0, 14, 0, 0, 0, 3, 0, 0, 0, 1, (byte)'a', 0, 0, 0, 1, (byte)'b' };
                stream.Write(invoke, 0, invoke.Length);
                Assert.True(invokes.TryTake(out var received, 5000));
                Assert.Equal("a,b", received);

                client.Disconnect();
                Assert.Equal(-1, stream.ReadByte());
            }

            SpinWait.SpinUntil(() => disconnects > 0, 5000);
            Thread.Sleep(200);
            Assert.Equal(1, disconnects);
        }

        [Fact]
        public void CancelledPairingEndsWithoutConnection()
        {
            var ended = new ManualResetEventSlim();
            var requests = 0;
            var stream = PairWithDevice(p => p.CancelConnection(), c =>
            {
                c.ReceivedInterfaceContentRequest += s => requests++;
                c.Disconnected += s => ended.Set();
            }, out var device);
            using (device)
            {
                Assert.Equal('C', stream.ReadByte());
                Assert.Equal(-1, stream.ReadByte());
            }

            Assert.True(ended.Wait(5000));
            Assert.Equal(0, requests);
        }
    }
}
