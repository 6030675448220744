// Stand-in for the remote device (the "server" of Intel.AppFramework.Protocol) that pairs with the PC through the
// pairing SDK and shows the PC's interface. It waits at the REMOTE_DEVICE address (environment variable,
// "host:port", default 127.0.0.1:47810), confirms the passcode, asks for the interface content, invokes the PC
// with arguments, answers each script the PC invokes, and prints all it gets until the PC disconnects.
// Messages: [op code: 4 bytes][payload length: 4 bytes][payload], integers in network byte order,
// strings as their length then UTF-8 bytes.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteDevice
{
    internal static class Program
    {
        private static int Main()
        {
            var address = (Environment.GetEnvironmentVariable("REMOTE_DEVICE") ?? "127.0.0.1:47810").Split(':');
            var listener = new TcpListener(IPAddress.Parse(address[0]), int.Parse(address[1]));
            listener.Start();
            Console.WriteLine("Remote device: waiting for the PC at {0}", listener.LocalEndpoint);
            using (var tcpClient = listener.AcceptTcpClient())
            {
                listener.Stop();
                var stream = tcpClient.GetStream();
                Console.WriteLine("Remote device: passcode {0}, confirmed", Encoding.ASCII.GetString(Read(stream, 6)));
                stream.WriteByte((byte)'Y');
                if (stream.ReadByte() != 'A')
                {
                    Console.WriteLine("Remote device: the PC cancelled the pairing");
                    return 1;
                }

                Console.WriteLine("Remote device: paired, asking for the interface content");
                Send(stream, 0x0A000001, new byte[0]);
                byte[] header;
                while ((header = Read(stream, 8)) != null)
                {
                    var at = 0;
                    var operation = (uint)ReadInt(header, ref at);
                    var payload = Read(stream, ReadInt(header, ref at));
                    at = 0;
                    if (operation == 0x0A000003)
                    {
                        Console.WriteLine("Remote device: interface content: {0}", ReadString(payload, ref at));
                        for (var count = ReadInt(payload, ref at); count > 0; count--)
                        {
                            var name = ReadString(payload, ref at);
                            Console.WriteLine("Remote device: file {0}: {1}", name, ReadString(payload, ref at));
                        }

                        Invoke(stream, "buttonClicked", "applyProfile");
                    }
                    else if (operation == 0x0B000001)
                    {
                        var script = ReadString(payload, ref at);
                        Console.WriteLine("Remote device: script from the PC: {0}", script);
                        Invoke(stream, "scriptDone", script);
                    }
                    else
                    {
                        Console.WriteLine("Remote device: message 0x{0:X8} ignored", operation);
                    }
                }

                Console.WriteLine("Remote device: the PC disconnected");
                return 0;
            }
        }

        /// <summary>
        /// Reads exactly count bytes; null when the stream ends first
        /// </summary>
        private static byte[] Read(Stream stream, int count)
        {
            var data = new byte[count];
            for (int read = 0, got; read < count; read += got)
            {
                if ((got = stream.Read(data, read, count - read)) == 0)
                {
                    return null;
                }
            }

            return data;
        }

        private static int ReadInt(byte[] data, ref int at)
        {
            at += 4;
            return IPAddress.NetworkToHostOrder(BitConverter.ToInt32(data, at - 4));
        }

        private static string ReadString(byte[] data, ref int at)
        {
            var length = ReadInt(data, ref at);
            at += length;
            return Encoding.UTF8.GetString(data, at - length, length);
        }

        private static byte[] Int(int value) => BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));

        /// <summary>
        /// Invokes the PC with a list of string arguments
        /// </summary>
        private static void Invoke(Stream stream, params string[] arguments)
        {
            Console.WriteLine("Remote device: invoking the PC with {0}", string.Join(", ", arguments));
            var payload = Int(arguments.Length).Concat(arguments.SelectMany(a => Int(Encoding.UTF8.GetByteCount(a)).Concat(Encoding.UTF8.GetBytes(a))));
            Send(stream, 0x0B000002, payload.ToArray());
        }

        private static void Send(Stream stream, uint operation, byte[] payload)
        {
            var frame = Int((int)operation).Concat(Int(payload.Length)).Concat(payload).ToArray();
            stream.Write(frame, 0, frame.Length);
        }
    }
}
