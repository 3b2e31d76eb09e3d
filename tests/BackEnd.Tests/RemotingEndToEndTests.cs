using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Remoting;
using Xunit;

namespace BackEnd.Tests
{
    [Contract(1)]
    public interface IChild
    {
        [Member(1)] string ContractID { get; set; }
        string Hello(string name);
    }

    public class ChildService : RemotableService, IChild
    {
        public ChildService(IServerTransport transport) : base(transport, nameof(IChild)) { }
        public string Hello(string name) => "hello " + name;
    }

    public class ChildProxy : Remotable, IChild
    {
        public string Hello(string name) => DoRemoteFunction<string>(nameof(Hello), name);
    }

    public interface ITestService
    {
        event Action<string> Said;
        int Add(int a, int b);
        Task<string> EchoAsync(string text);
        Task Touch();
        string Fail(string message);
        IChild GetChild();
        Task<object> Unsendable();
    }

    public interface IAnswerer
    {
        string Answer(string question);
    }

    public class TestService : RemotableService, ITestService
    {
        readonly ChildService _child;
        public bool Touched;

        public TestService(IServerTransport transport) : base(transport, nameof(ITestService), true)
        {
            _child = new ChildService(transport);
        }

        public event Action<string> Said;
        public void Say(string text) => Said?.Invoke(text);
        public int Add(int a, int b) => a + b;
        public async Task<string> EchoAsync(string text) { await Task.Yield(); return text; }
        public Task Touch() { Touched = true; return Task.CompletedTask; }
        public string Fail(string message) => throw new ArgumentException(message);
        public IChild GetChild() => _child;
        public Task<object> Unsendable() => Task.FromResult(new object());
        public Task<string> AskClient(int clientID, string functionName, params object[] args) => DoRemoteFunctionAsync<string>(clientID, functionName, args).Task;
        public int[] SubscriberIDs() => ((ConcurrentDictionary<string, ClientSubscriptions>)typeof(RemotableService)
            .GetField("_eventSubscriptions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this))
            .GetOrAdd(nameof(Said), name => new ClientSubscriptions(name)).GetInvokeList(null).Select(s => s.ClientID).ToArray();
    }

    public class TestProxy : Remotable, ITestService, IAnswerer
    {
        public TestProxy(string contractID, IClientTransport transport) : base(contractID, transport) { }
        public event Action<string> Said { add { SubscribeEvent(value); } remove { UnsubscribeEvent(value); } }
        public int Add(int a, int b) => DoRemoteFunction<int>(nameof(Add), a, b);
        public Task<string> EchoAsync(string text) => DoRemoteFunctionAsync<string>(nameof(EchoAsync), text);
        public Task Touch() => DoRemoteFunctionAsync(nameof(Touch));
        public string Fail(string message) => DoRemoteFunction<string>(nameof(Fail), message);
        public string Call(string functionName) => DoRemoteFunction<string>(functionName);
        public IChild GetChild() => DoRemoteFunction<IChild>(nameof(GetChild));
        public Task<object> Unsendable() => DoRemoteFunctionAsync<object>(nameof(Unsendable));
        // Called by the server
        public string Answer(string question) => question.Length > 0 ? "answer to " + question : throw new ArgumentException("no question");
    }

    // One class, so the tests that set the static exception formatters never run beside the others
    public class RemotingEndToEndTests : IDisposable
    {
        static readonly APIInfo Api = new APIInfo { APIVersion = 1, LowestAPIVersion = 1 };
        readonly BasicTcpServer _server = new BasicTcpServer(Api, "1.0");
        readonly TestService _service;
        readonly int _port = Loopback.FreePort();

        public RemotingEndToEndTests()
        {
            _service = new TestService(_server);
            _server.Start(_port);
        }

        public void Dispose() => _server.Shutdown();

        async Task<BasicTcpClient> Connect(APIInfo apiInfo)
        {
            var client = new BasicTcpClient(apiInfo);
            for (int tries = 1; ; tries++)
            {
                try
                {
                    await client.Connect("127.0.0.1", _port);
                    return client;
                }
                catch (SocketException) when (tries < 50)
                {
                    await Task.Delay(100); // The server starts listening on its own thread
                }
            }
        }

        async Task<TestProxy> ConnectProxy()
        {
            var client = await Connect(Api);
            return new TestProxy(client.GetSingletonServiceIDByName(nameof(ITestService)), client);
        }

        [Fact]
        public async Task RemoteFunctionsAnswerThroughTheProxy()
        {
            var proxy = await ConnectProxy();
            Assert.Equal(5, proxy.Add(2, 3));
            Assert.Equal("hi", await proxy.EchoAsync("hi"));
            await proxy.Touch();
            Assert.True(_service.Touched);
        }

        [Fact]
        public async Task ErrorsComeBackAsExceptions()
        {
            var proxy = await ConnectProxy();
            Assert.Equal("Method [Missing]: could not be found.", Assert.Throws<RemoteException>(() => proxy.Call("Missing")).Message);
            Assert.Equal("Method [Dispose]: could not be found.", Assert.Throws<RemoteException>(() => proxy.Call("Dispose")).Message);
            Assert.False(_service.IsDisposed);
            Assert.Equal("bad input", Assert.Throws<RemoteException>(() => proxy.Fail("bad input")).Message);
            var orphan = new TestProxy("INothing-1", proxy.Transport);
            Assert.Equal("Attempted to \"InvokeFunction: Add\" on a missing contract INothing-1",
                Assert.Throws<RemoteException>(() => orphan.Add(1, 2)).Message);
        }

        [Fact]
        public async Task IncompatibleClientFailsToConnect()
        {
            var ex = await Assert.ThrowsAsync<RemoteException>(() => Connect(new APIInfo { APIVersion = 3, LowestAPIVersion = 2 }));
            Assert.Equal("Client/Server versions are incompatible", ex.Message);
        }

        [Fact]
        public async Task SubscribedClientsReceiveEventsUntilUnsubscribedOrDisconnected()
        {
            var proxy = await ConnectProxy();
            var client = (BasicTcpClient)proxy.Transport;
            var received = new BlockingCollection<string>();
            Action<string> handler = received.Add;

            proxy.Said += handler;
            Loopback.Eventually(() => _service.SubscriberIDs().Contains(client.ClientID));
            _service.Say("one");
            Assert.True(received.TryTake(out var text, 5000));
            Assert.Equal("one", text);

            proxy.Said -= handler;
            Loopback.Eventually(() => _service.SubscriberIDs().Length == 0);
            _service.Say("two");
            Assert.False(received.TryTake(out text, 300));

            proxy.Said += handler;
            Loopback.Eventually(() => _service.SubscriberIDs().Contains(client.ClientID));
            client.Disconnect();
            Loopback.Eventually(() => _service.SubscriberIDs().Length == 0);

            proxy.Said -= handler; // While disconnected: not subscribed again on reconnect
            await client.Connect("127.0.0.1", _port);
            await Task.Delay(300);
            _service.Say("three");
            Assert.False(received.TryTake(out text, 300));
        }

        [Fact]
        public async Task AHandlerThatThrowsLeavesTheDispatchersRunning()
        {
            var proxy = await ConnectProxy();
            for (int i = 0; i < 4; i++)
                _ = proxy.Unsendable(); // The answer can't be serialized, the server has no exception handler
            Assert.Equal(5, await Task.Run(() => proxy.Add(2, 3)).WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public async Task StopListeningRefusesNewClientsAndServesConnectedOnes()
        {
            var proxy = await ConnectProxy();
            var disconnected = new TaskCompletionSource<bool>();
            _server.ClientDisconnectedEvent += client => disconnected.TrySetResult(true);
            _server.StopListeningForClients();
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, _port));
            Assert.Equal(5, proxy.Add(2, 3));
            ((BasicTcpClient)proxy.Transport).Disconnect();
            Assert.True(await disconnected.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task ServerGoingAwayDisposesTheProxy()
        {
            var proxy = await ConnectProxy();
            _server.Shutdown();
            Loopback.Eventually(() => proxy.IsDisposed && !proxy.Transport.IsConnected);
        }

        [Fact]
        public async Task ServerCallsTheClientsRemotable()
        {
            var proxy = await ConnectProxy();
            var clientID = ((BasicTcpClient)proxy.Transport).ClientID;
            Assert.Equal("answer to q", await _service.AskClient(clientID, "Answer", "q"));
            var error = await Assert.ThrowsAsync<RemoteException>(() => _service.AskClient(clientID, "Answer", "").WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal("no question", error.Message);
            await Assert.ThrowsAsync<RemoteException>(() => _service.AskClient(clientID, "Dispose").WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(proxy.IsDisposed);
        }

        [Fact]
        public async Task ReturnedServiceArrivesAsWorkingProxy()
        {
            var proxy = await ConnectProxy();
            var child = Assert.IsType<ChildProxy>(proxy.GetChild());
            Assert.Equal("hello x", child.Hello("x"));
        }

        [Fact]
        public async Task ExceptionFormattersCarryTheServersException()
        {
            var proxy = await ConnectProxy();
            RemotableBase.ServerExceptionFormatter = ex => ex.GetType().Name + ": " + ex.Message;
            RemotableBase.ServerExceptionUnformatter = text => new InvalidOperationException(text);
            try
            {
                Assert.Equal("ArgumentException: bad", Assert.Throws<InvalidOperationException>(() => proxy.Fail("bad")).Message);
            }
            finally
            {
                RemotableBase.ServerExceptionFormatter = null;
                RemotableBase.ServerExceptionUnformatter = null;
            }
        }
    }
}
