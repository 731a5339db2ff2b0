/*
 * Tests the client's connection lifecycle against the fixture's server, with each test going
 * through the ClientManager and Server supplied by the ServerTests base. The tests check that
 * connecting raises Connected, that logins succeed or are refused, and that a second login
 * elsewhere ends the first session. They also check that stopping the server raises DisConnected
 * and that a closed proxy throws. Tests that hook an event remove their handler again before
 * asserting.
 */
using Core.ClientService.DataContract;
using Core.Model;
using NetRpc;
using NetRpc.Grpc;
using System;
using System.Threading.Tasks;
using Xunit;

namespace Core.ClientService.Client.Tests
{
    public class ConnectionTests : ServerTests
    {
        public ConnectionTests(ServerFixture server) : base(server)
        {
        }

        /// <summary>
        /// The flag is read only after ConnectAsync has finished, so this passes only if Connected
        /// is raised before that task completes, not on a later heartbeat.
        /// </summary>
        [Fact]
        public async Task ConnectRaisesConnected()
        {
            var connected = false;
            EventHandler handler = (sender, e) => connected = true;
            ClientManager.Connected += handler;
            await ClientManager.ConnectAsync();
            ClientManager.Connected -= handler;
            Assert.True(connected);
        }

        /// <summary>
        /// Each password is the user name plus "-pwd", e.g. "bob-pwd"; the login counts as good
        /// when the returned UserName echoes the name given.
        /// </summary>
        [Theory]
        [InlineData("alice")]
        [InlineData("bob")]
        [InlineData("carol")]
        public async Task LoginWithEachEncryptionType(string user)
        {
            await ClientManager.ConnectAsync();
            var result = await ClientManager.LoginAsync(user, user + "-pwd", default);
            Assert.Equal(user, result.UserName);
        }

        /// <summary>
        /// The check before and after the refused login is the same, so a failed login must leave
        /// the client exactly as unauthorised as it was. Server errors arrive as FaultException
        /// whose type argument is the server's exception type.
        /// </summary>
        [Fact]
        public async Task WrongPasswordAndNoLoginAreRefused()
        {
            await ClientManager.ConnectAsync();
            await Assert.ThrowsAsync<FaultException<UnauthorizedAccessException>>(() => ClientManager.GetUserDomainTypesAsync());
            await Assert.ThrowsAsync<FaultException<UnauthorizedAccessException>>(() => ClientManager.LoginAsync("alice", "wrong", default));
            await Assert.ThrowsAsync<FaultException<UnauthorizedAccessException>>(() => ClientManager.GetUserDomainTypesAsync());
        }

        /// <summary>
        /// A second proxy, built directly on Server.Port instead of through ClientManager, takes a
        /// session id from GetUserType and sends it as the "sid" header before logging alice in. It
        /// is disposed before the check, so the fault on the first session's next call comes from
        /// that login, not from a live second connection. The event is asserted after that call.
        /// </summary>
        [Fact]
        public async Task LoginElsewhereRaisesAccountLoginedOnOtherPlace()
        {
            var raised = false;
            EventHandler handler = (sender, e) => raised = true;
            ClientManager.AccountLoginedOnOtherPlace += handler;
            await LoginAsync();
            using (var other = NetRpcManager.CreateClientProxy<IClientService>(new GrpcClientOptions { Host = "localhost", Port = Server.Port }, 60000, 10000))
            {
                other.AdditionHeader["sid"] = (await other.Proxy.GetUserType("alice")).SessionId;
                await other.Proxy.LoginAsync("alice", "alice-pwd", default, DomainType.General, null, null, null);
            }
            await Assert.ThrowsAsync<FaultException<UserLoginedOnOtherPlaceException>>(() => ClientManager.GetUserDomainTypesAsync());
            ClientManager.AccountLoginedOnOtherPlace -= handler;
            Assert.True(raised);
        }

        /// <summary>
        /// Runs against a ServerFixture of its own, so disposing it leaves the shared Server up.
        /// TrySetResult tolerates the event being raised more than once. The event has to arrive
        /// within 30000 ms, and Assert.Same confirms that the disconnect task, not the delay,
        /// finished first.
        /// </summary>
        [Fact]
        public async Task ServerGoneRaisesDisConnected()
        {
            var server = new ServerFixture();
            await server.InitializeAsync();
            ClientManager.Init("localhost", server.Port, Dir);
            var disConnected = new TaskCompletionSource();
            EventHandler handler = (sender, e) => disConnected.TrySetResult();
            ClientManager.DisConnected += handler;
            await ClientManager.ConnectAsync();
            await server.DisposeAsync();
            var first = await Task.WhenAny(disConnected.Task, Task.Delay(30000));
            ClientManager.DisConnected -= handler;
            Assert.Same(disConnected.Task, first);
        }

        /// <summary>
        /// The first heartbeat shows the proxy works, so the later ObjectDisposedException comes
        /// from Close. Proxy is read again after Close, so Close must leave the disposed proxy
        /// there rather than null.
        /// </summary>
        [Fact]
        public async Task ClosedProxyNoLongerAnswers()
        {
            await ClientManager.ConnectAsync();
            await ClientManager.Proxy.HeartbeatAsync();
            ClientManager.Close();
            await Assert.ThrowsAsync<ObjectDisposedException>(() => ClientManager.Proxy.HeartbeatAsync());
        }
    }
}
