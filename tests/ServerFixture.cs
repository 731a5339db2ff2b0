/*
 * Runs the service host on two free loopback ports for a test class, and gives base classes that
 * point the static ClientManager at it for each test. xUnit starts the fixture before the first
 * test of a class and disposes it after the last. Each test instance then calls ClientManager.Init
 * in its constructor and ClientManager.Close in Dispose. LoggedInTests also connects and logs in
 * before each test through IAsyncLifetime.
 */
using ClientServiceHost;
using Microsoft.AspNetCore.Builder;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

// ClientManager is static: its tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Core.ClientService.Client.Tests
{
    // ClientServiceHost on free loopback ports.
    public sealed class ServerFixture : IAsyncLifetime
    {
        private WebApplication _app;
        /// <summary>
        /// Both ports are picked when the fixture is built, before InitializeAsync hands them to
        /// the host.
        /// </summary>
        public int Port { get; } = FreePort();
        public int WebPort { get; } = FreePort();

        public Task InitializeAsync()
        {
            _app = ServiceHost.Create(Port, WebPort);
            return _app.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await _app.DisposeAsync();
        }

        /// <summary>
        /// Binding to port 0 lets the system choose a free port; the listener is stopped so the
        /// host can bind that port.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    // ClientManager on the fixture's server with a fresh temp folder, closed after each test.
    public abstract class ServerTests : IClassFixture<ServerFixture>, IDisposable
    {
        protected ServerTests(ServerFixture server)
        {
            Server = server;
            Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            // Runs once per test, because xUnit builds a new test instance for each one, so each
            // test gets its own temp folder.
            ClientManager.Init("localhost", server.Port, Path.Combine(Dir, "temp"));
        }

        protected ServerFixture Server { get; }
        protected string Dir { get; }

        protected static async Task LoginAsync()
        {
            await ClientManager.ConnectAsync();
            await ClientManager.LoginAsync("alice", "alice-pwd", default);
        }

        public void Dispose()
        {
            // Closing the static manager after each test keeps its state from carrying into the
            // next test's Init.
            ClientManager.Close();
        }

        // What the action writes to the console, the stand-in server's lines among it.
        protected static async Task<string> CaptureAsync(Func<Task> action)
        {
            var console = Console.Out;
            var output = new StringWriter();
            // Whatever the action writes to the console, including the host's lines, goes to the
            // buffer until it is restored.
            Console.SetOut(output);
            try
            {
                await action();
            }
            finally
            {
                // Restored in finally, so a failing action does not leave later tests writing into
                // this buffer.
                Console.SetOut(console);
            }
            return output.ToString();
        }
    }

    public abstract class LoggedInTests : ServerTests, IAsyncLifetime
    {
        protected LoggedInTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// Runs after the constructor, so Init has already set the host and port the login uses.
        /// </summary>
        public Task InitializeAsync() => LoginAsync();

        /// <summary>
        /// No cleanup here, since the base class Dispose closes the manager.
        /// </summary>
        public Task DisposeAsync() => Task.CompletedTask;
    }
}
