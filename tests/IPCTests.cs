/*
 * Tests IPCServer and IPCClient in one process, with the client placed in a separate AppDomain and
 * driven through a MarshalByRefObject proxy. Events are queued in BlockingCollections and taken
 * with a timeout, so a missing event fails the test instead of hanging it. Each test gets a fresh
 * GUID channel name and a fresh client domain. The tests expect Send and Receive to return the
 * text length, and 0 when there is no peer or no pending text.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Xunit;

namespace DALMEVEX.Tests
{
    /// <summary>
    /// 客户端一侧，每个测试一个AppDomain：同一个AppDomain不能注册同名通道的两端，
    /// Mono下一个AppDomain也只能注册一个IpcServerChannel（其通道名总是"unix"）
    /// </summary>
    public class ClientSide : MarshalByRefObject
    {
        readonly IPCClient m_client = new IPCClient();
        /// <summary>
        /// The ClientReceive handler fills this queue in arrival order, and NextReceived drains it.
        /// </summary>
        readonly BlockingCollection<string> m_received = new BlockingCollection<string>();
        Thread m_eventThread;

        public ClientSide()
        {
            m_client.ClientReceive += (sender, e) =>
            {
                // The thread that runs the handler is remembered so that ClearThread can later
                // join it.
                m_eventThread = Thread.CurrentThread;
                string buff = null;
                e.Receive(ref buff);
                m_received.Add(buff);
            };
        }

        public bool Connect(string ipcName) { return m_client.CreateChannel(ipcName); }
        public int Send(string info) { return m_client.cltArgs.Send(info); }
        public void Close() { m_client.cltArgs.IPCClientClose(); }

        public string NextReceived()
        {
            string text;
            // Returns null after Timeout milliseconds without a message rather than throwing.
            return m_received.TryTake(out text, IPCTests.Timeout) ? text : null;
        }

        /// <summary>ClearThread之后，返回事件线程是否已结束</summary>
        public bool ClearThread()
        {
            m_client.ClearThread();
            // If no message ever arrived, no thread is known and the result is true. Otherwise it
            // waits up to Timeout for that thread to end.
            return m_eventThread == null || m_eventThread.Join(IPCTests.Timeout);
        }
    }

    public class IPCTests : IDisposable
    {
        /// <summary>
        /// In milliseconds, and shared with ExampleTests.
        /// </summary>
        public const int Timeout = 10000;

        readonly string m_name = "t" + Guid.NewGuid().ToString("N");
        readonly IPCServer m_server = new IPCServer();
        /// <summary>
        /// The client domain is given the current setup information so that it can load this test
        /// assembly.
        /// </summary>
        readonly AppDomain m_clientDomain = AppDomain.CreateDomain("client", null, AppDomain.CurrentDomain.SetupInformation);
        readonly ClientSide m_client;
        readonly BlockingCollection<ServerIPCEventArgs> m_connected = new BlockingCollection<ServerIPCEventArgs>();
        readonly BlockingCollection<ServerIPCEventArgs> m_received = new BlockingCollection<ServerIPCEventArgs>();
        readonly BlockingCollection<ServerIPCEventArgs> m_disconnected = new BlockingCollection<ServerIPCEventArgs>();

        public IPCTests()
        {
            // The result is a proxy, so every ClientSide call runs inside the client domain.
            m_client = (ClientSide)m_clientDomain.CreateInstanceAndUnwrap(
                typeof(ClientSide).Assembly.FullName, typeof(ClientSide).FullName);
            m_server.ClientConnected += (sender, e) => m_connected.Add(e);
            m_server.ClientReceive += (sender, e) => m_received.Add(e);
            m_server.ClientDisconnection += (sender, e) => m_disconnected.Add(e);
        }

        public void Dispose()
        {
            // The client's event thread is ended first, then every server channel is closed, and
            // the client domain is unloaded last.
            m_client.ClearThread();
            foreach (ServerIPCEventArgs args in m_server.ClientList)
                args.IPCClientClose();
            AppDomain.Unload(m_clientDomain);
        }

        static ServerIPCEventArgs Next(BlockingCollection<ServerIPCEventArgs> events)
        {
            ServerIPCEventArgs args;
            Assert.True(events.TryTake(out args, Timeout), "no event raised");
            return args;
        }

        ServerIPCEventArgs Connect()
        {
            // The server must open the channel before the client can connect. The returned args
            // come from the server's ClientConnected event.
            Assert.True(m_server.CreateChannel(m_name), "server");
            Assert.True(m_client.Connect(m_name), "client");
            return Next(m_connected);
        }

        [Fact]
        public void ServerOpensNamedChannel()
        {
            Assert.True(m_server.CreateChannel(m_name));
            ServerIPCEventArgs channel = m_server.GetIPCEventArgsByIPCName(m_name);
            Assert.NotNull(channel);
            Assert.Contains(channel, m_server.ClientList);
            Assert.Null(m_server.GetIPCEventArgsByIPCName(m_name + "x"));
            // Opening the same name a second time on the same server returns false.
            Assert.False(m_server.CreateChannel(m_name));
        }

        [Fact]
        public void ClientConnects()
        {
            Assert.False(m_client.Connect(m_name + "none"));       //连接之前试：连接之后本AppDomain已有"unix"通道
            ServerIPCEventArgs channel = Connect();
            Assert.Same(m_server.GetIPCEventArgsByIPCName(m_name), channel);
        }

        [Fact]
        public void ClientSendsText()
        {
            ServerIPCEventArgs channel = Connect();
            string buff = null;
            // Before any Send, Receive returns 0 because nothing is pending.
            Assert.Equal(0, channel.Receive(ref buff));
            // Send returns the character count, for example 5 for "hello" and 3 for "two".
            Assert.Equal(5, m_client.Send("hello"));
            Assert.Equal(3, m_client.Send("two"));
            // One ClientReceive event is raised per message, each carrying the same channel args,
            // and the texts are read back in the order they were sent.
            Assert.Same(channel, Next(m_received));
            Assert.Same(channel, Next(m_received));
            Assert.Equal(5, channel.Receive(ref buff));
            Assert.Equal("hello", buff);
            Assert.Equal(3, channel.Receive(ref buff));
            Assert.Equal("two", buff);
        }

        [Fact]
        public void ServerSendsText()
        {
            Assert.True(m_server.CreateChannel(m_name));
            // Send on a channel that has no client yet returns 0.
            Assert.Equal(0, m_server.GetIPCEventArgsByIPCName(m_name).Send("nobody"));
            Assert.True(m_client.Connect(m_name));
            Assert.Equal(5, Next(m_connected).Send("reply"));
            Assert.Equal("reply", m_client.NextReceived());
        }

        [Fact]
        public void ClientDisconnects()
        {
            ServerIPCEventArgs channel = Connect();
            channel.Send("x");
            Assert.Equal("x", m_client.NextReceived());
            m_client.Close();
            // The disconnection event carries the same args that were returned on connect.
            Assert.Same(channel, Next(m_disconnected));
            // A message was received above, so an event thread exists, and it must end within
            // Timeout.
            Assert.True(m_client.ClearThread());
        }

        [Fact]
        public void ServerClosesChannel()
        {
            Connect().IPCClientClose();
            // After the server closes the channel, a client Send returns 0.
            Assert.Equal(0, m_client.Send("late"));
            m_client.Close();                                       //服务端已不在，客户端也要注销自己的通道
            // After both ends are closed, the same name can be opened again and the client can
            // reconnect.
            Assert.True(m_server.CreateChannel(m_name));
            Assert.True(m_client.Connect(m_name), "reconnect");
        }
    }
}
