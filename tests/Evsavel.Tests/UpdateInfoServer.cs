/*
 * Test HTTP fixture: takes a free loopback port, answers each request from a background loop with
 * one fixed status and body, and keeps the URL of the last request for assertions.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Evsavel.Tests
{
    /// <summary>Answers every request on 127.0.0.1 with the given status and body, and records the URL asked for.</summary>
    sealed class UpdateInfoServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();

        public UpdateInfoServer(int status, string body)
        {
            // FreePort releases the port, and HttpListener then binds it here.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    // Set before the reply is written, so the URL is in place by the time the
                    // client gets its response.
                    RequestUrl = context.Request.Url.ToString();
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    await context.Response.OutputStream.WriteAsync(bytes);
                    context.Response.Close();
                }
            });
        }

        public string Url { get; }

        public string RequestUrl { get; private set; }

        public static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            var port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();
            return port;
        }

        public void Dispose()
        {
            // Closing the listener also ends the background loop.
            listener.Close();
        }
    }
}
