using System;
using System.Linq;
using System.Text;
using System.Threading;
using Intel.AppFramework.Protocol;
using Intel.AppFramework.WhiteCreek;

namespace AppFrameworkExample
{
    /// <summary>
    /// The application's part of Intel.AppFramework: pairs with the remote device (accepts the passcode, or cancels
    /// with "cancel" as argument), answers its content request, invokes a script on it, prints what arrives and
    /// disconnects once the device has answered the script.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var cancel = args.Contains("cancel");
            var disconnected = new ManualResetEvent(false);
            var pairing = WcClientFactory.Create(out var client);
            pairing.Pairing += p =>
            {
                Console.WriteLine("PC: passcode {0}, {1}", p.AuthenticationKey, cancel ? "cancelling" : "accepting");
                if (cancel)
                {
                    p.CancelConnection();
                }
                else
                {
                    p.AcceptConnection();
                }
            };
            pairing.Completed += p => Console.WriteLine("PC: pairing ended");
            client.ReceivedInterfaceContentRequest += c =>
            {
                Console.WriteLine("PC: the device asks for the interface content");
                var script = new ContentFile { FileName = "ui.js", Content = Encoding.UTF8.GetBytes("function showStatus(s) { document.getElementById('status').textContent = s; }") };
                c.SendInterfaceContent("<html><script src=\"ui.js\"></script><p id=\"status\"></p><button onclick=\"invoke('applyProfile')\">Apply</button></html>", new[] { script });
                c.InvokeScript("showStatus('Connected to XTU'); invoke('scriptDone')");
            };
            client.ReceivedInvokeRequest += (c, arguments) =>
            {
                Console.WriteLine("PC: invoked by the device with {0}", string.Join(", ", arguments));
                if (arguments.FirstOrDefault() == "scriptDone")
                {
                    c.Disconnect();
                }
            };
            client.Disconnected += c =>
            {
                Console.WriteLine("PC: disconnected");
                disconnected.Set();
            };

            pairing.StartPairing();
            return disconnected.WaitOne(TimeSpan.FromSeconds(30)) ? 0 : 1;
        }
    }
}
