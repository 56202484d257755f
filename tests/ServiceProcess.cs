/*
 * Starts the service executable under mono on a free loopback port, copies its standard output
 * into Log, and opens a gRPC client that tests share. Login builds an InitializeRequest from
 * server.json, the file the stub server reads, optionally with a wrong password or port. Dispose
 * terminates a still-running service, kills it after 10 seconds, and shuts the channel.
 */
using Grpc.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MilestonePlayerExecutor.Tests
{
    /// <summary>The program started as the README starts it, and a gRPC client on its port.</summary>
    public sealed class ServiceProcess : IDisposable
    {
        public static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MilestonePlayerExecutor.exe");

        public static readonly JObject ServerData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.json")));

        private readonly StringBuilder log = new();
        private readonly Channel channel;

        public ServiceProcess()
        {
            // Port 0 makes the system pick a free port; the listener is stopped at once so the
            // service can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Process = Process.Start(new ProcessStartInfo("mono", $"\"{Exe}\" --ip 127.0.0.1 --port {Port}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output arrives on another thread, so the appends and the Log getter share the lock
            // on the builder.
            Process.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
            Process.BeginOutputReadLine();
            channel = new Channel("127.0.0.1", Port, ChannelCredentials.Insecure);
            // Blocks until the service listens, for up to 30 seconds; after that the constructor
            // throws.
            channel.ConnectAsync(DateTime.UtcNow.AddSeconds(30)).Wait();
            Client = new MilestonePlayerExecutorService.MilestonePlayerExecutorServiceClient(channel);
        }

        public int Port { get; }

        public Process Process { get; }

        public MilestonePlayerExecutorService.MilestonePlayerExecutorServiceClient Client { get; }

        public string Log
        {
            get { lock (log) return log.ToString(); }
        }

        public static InitializeRequest Login(string password = null, int? port = null)
        {
            var uri = new UriBuilder((string)ServerData["Uri"]);
            // A port given here replaces the file's, and the stub compares host and port at login,
            // so another port is refused.
            if (port != null)
                uri.Port = port.Value;
            return new InitializeRequest
            {
                Uri = uri.ToString(),
                Login = (string)ServerData["User"],
                Password = password ?? (string)ServerData["Password"],
                AuthType = (string)ServerData["AuthType"]
            };
        }

        public static string CameraId(int recordingServer, int camera) =>
            (string)ServerData["RecordingServers"][recordingServer]["Cameras"][camera]["Id"];

        public void Dispose()
        {
            // A test that already terminated the service leaves nothing to stop.
            if (!Process.HasExited)
            {
                Client.TerminateService(new EmptyRequest());
                if (!Process.WaitForExit(10000))
                    Process.Kill();
            }
            channel.ShutdownAsync().Wait();
        }
    }
}
