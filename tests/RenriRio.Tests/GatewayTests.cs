/*
 * Runs GatewayAccess against GatewayService, hosted in this process on a free loopback port, and
 * checks both the client's return values and the lines that the service writes to a shared log.
 * xUnit builds a new instance for each test, so each test gets a fresh components folder and its
 * own host, which Dispose aborts. Server-side effects are asserted by searching the log text for
 * the lines that GatewayService's Open and Check write, in the form "call [session]: error".
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using GatewayServer;
using WAIASEventBusFoundation;
using WAIASGatewayContracts;
using Xunit;

namespace RenriRio.Tests
{
    /// <summary>
    /// Each test runs GatewayAccess against the stand-in gateway, hosted here on a free loopback port.
    /// </summary>
    public class GatewayTests : IDisposable
    {
        /// <summary>
        /// The host writes through a synchronized wrapper of this writer, so log.ToString() shows
        /// every line written so far, including lines from the service's own threads.
        /// </summary>
        private StringWriter log = new StringWriter();
        private String components = ShadowTests.WithComponents();
        private String address;
        private ServiceHost host;

        public GatewayTests()
        {
            // Listed before the custom event assembly, which the download must pick by name.
            File.Copy(Path.Combine(ShadowTests.Bin, "GatewayClientUtilities.dll"), Path.Combine(components, "GatewayClientUtilities.dll"));
            // The address keeps the "host:port" form that GatewayAccess takes, and the port is
            // split back out of it for Start.
            address = "127.0.0.1:" + FreePort();
            host = GatewayService.Start(int.Parse(address.Split(':')[1]), components, log);
        }

        public void Dispose()
        {
            // Abort ends the host at once without waiting for open sessions. It does nothing when
            // a test has already aborted the host, as the keepalive test does.
            host.Abort();
        }

        /// <summary>
        /// Port 0 lets the system pick an unused port; stopping the listener frees that port for
        /// the host.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Only the last folder is chosen by the caller, so a test can give a second client the
        /// same shadow folder as the first.
        /// </summary>
        private static GatewayAccess NewClient(String shadow)
        {
            return new GatewayAccess(ShadowTests.Bin, ShadowTests.NewFolder(), shadow);
        }

        private GatewayAccess Connected()
        {
            GatewayAccess client = NewClient(ShadowTests.NewFolder());
            Assert.Equal(ErrorCodeType.NoError, client.Connect("Tester1", address));
            return client;
        }

        private static void WaitFor(Func<bool> condition)
        {
            // Polls every 50 ms for up to 15 s. The final assert runs the condition once more, so
            // a timeout fails the test instead of passing silently.
            DateTime fail = DateTime.Now.AddSeconds(15.0);
            while (condition() == false && DateTime.Now < fail)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition());
        }

        [Fact]
        public void ConnectAndConnectExCheckTheNameAndOpenASession()
        {
            GatewayAccess client = NewClient(ShadowTests.NewFolder());
            String sessionid = "";
            Assert.Equal(ErrorCodeType.NoError, client.Connect("Line1", address, ref sessionid));
            Assert.True(client.IsConnected);
            // GatewayService logs the name exactly as it receives it, so the upper-case LINE1
            // shows that GatewayAccess sent the name in upper case.
            Assert.Contains("Connect LINE1: session " + sessionid, log.ToString());
            // A second connect on a client that is already connected fails without replacing the
            // session.
            Assert.Equal(ErrorCodeType.GeneralFailure, client.Connect("Line2", address));
            client.Disconnect();

            Assert.Equal(ErrorCodeType.NoError, client.ConnectEx("Line3", address, 30, ref sessionid));
            Assert.Equal(sessionid, client.SessionID);
            Assert.Contains("Connect LINE3: session " + sessionid + ", timeout 30", log.ToString());
            client.Disconnect();

            // A blank name, a 31-character name and a name with a hyphen are each refused with
            // GatewayEngineParameterValueRequired, as is a timeout of 0 below.
            foreach (String name in new String[] { " ", new String('A', 31), "Line-1" })
            {
                Assert.Equal(ErrorCodeType.GatewayEngineParameterValueRequired, client.Connect(name, address));
            }
            Assert.Equal(ErrorCodeType.GatewayEngineParameterValueRequired, client.ConnectEx("Line4", address, 0));
            // Under Mono a net.tcp channel connects as it is created, so a refused connection ends
            // in CreateChannel's failure rather than in the Connect request's.
            Assert.Equal(ErrorCodeType.GeneralFailure, client.Connect("Line5", "127.0.0.1:" + FreePort()));
            // A failed connect leaves the client disconnected.
            Assert.False(client.IsConnected);
        }

        [Fact]
        public void ConnectWithSyncfilesDownloadsTheCustomEventAssemblyOnce()
        {
            String shadow = ShadowTests.NewFolder();
            String sessionid = "";
            // EventXRef is static and outlives each test, so it is emptied here so that the lookup
            // below can only succeed through this connect.
            GenericEventMessageType.EventXRef.Clear();
            GatewayAccess client = NewClient(shadow);
            Assert.Equal(ErrorCodeType.NoError, client.Connect("Sync1", address, ref sessionid, true));
            Assert.Equal(File.ReadAllBytes(Path.Combine(components, "WAIASCustomEventFoundation.dll")),
                File.ReadAllBytes(Path.Combine(shadow, "WAIASCustomEventFoundation.dll")));
            Assert.Equal("WAIASCustomEventFoundation.ASCustomEventMessageType", GenericEventMessageType.EventXRef[ShadowTests.CustAssemblyID].FullName);
            client.Disconnect();

            // Splitting on the call name gives one more piece than there are
            // GetFirstBlockOfComponentAssembly log lines. An equal count after the second client
            // connects on the same shadow folder means no new download started.
            int downloads = log.ToString().Split(new String[] { "GetFirstBlockOfComponentAssembly" }, StringSplitOptions.None).Length;
            Assert.Equal(ErrorCodeType.NoError, NewClient(shadow).Connect("Sync2", address, ref sessionid, true));
            Assert.Equal(downloads, log.ToString().Split(new String[] { "GetFirstBlockOfComponentAssembly" }, StringSplitOptions.None).Length);
        }

        [Fact]
        public void ReconnectTakesUpASessionThatTheGatewayHolds()
        {
            GatewayAccess first = Connected();
            GatewayAccess second = NewClient(ShadowTests.NewFolder());
            Assert.Equal(ErrorCodeType.NoError, second.Reconnect(address, first.SessionID));
            Assert.Equal(first.SessionID, second.SessionID);
            Assert.True(second.IsConnected);
            // A reply longer than the binding's default quotas reaches the reconnected client.
            String longmessage = new String('x', 20000);
            Assert.Equal(ErrorCodeType.NoError, second.SendEventMessageXML(longmessage, "Press1").Error);
            Assert.Equal(new String[] { longmessage }, second.GetPendingEventMessagesXML(1).Messages);
            // GatewayService holds no such session, so its Check answers GatewayConnectionFailed.
            Assert.Equal(ErrorCodeType.GatewayConnectionFailed, NewClient(ShadowTests.NewFolder()).Reconnect(address, "nosuchsession"));
            second.Disconnect();
        }

        [Fact]
        public void KeepAliveReachesTheGatewayAndEndsTheConnectionWhenItFails()
        {
            GatewayAccess client = NewClient(ShadowTests.NewFolder());
            Assert.Equal(ErrorCodeType.NoError, client.ConnectEx("Idle1", address, 3));
            WaitFor(() => log.ToString().Contains("KeepAlive [" + client.SessionID + "]: NoError"));
            // A 3 s timeout asks for a keepalive about every second, not every 10 s.
            int keepalives = log.ToString().Split(new String[] { "KeepAlive [" }, StringSplitOptions.None).Length;
            Thread.Sleep(4000);
            // Split again gives one more piece than there are KeepAlive lines. Over the 4 s sleep,
            // at least two more keepalives are expected.
            Assert.True(log.ToString().Split(new String[] { "KeepAlive [" }, StringSplitOptions.None).Length >= keepalives + 2);
            client.Disconnect();

            Assert.Equal(ErrorCodeType.NoError, client.ConnectEx("Idle2", address, 3));
            // With the host gone the next keepalive fails, and the client is expected to end the
            // connection itself and clear its session ID.
            host.Abort();
            WaitFor(() => client.IsConnected == false);
            Assert.Equal("", client.SessionID);
        }

        [Fact]
        public void DisconnectDropsTheSession()
        {
            GatewayAccess client = Connected();
            String sessionid = client.SessionID;
            client.Disconnect();
            Assert.False(client.IsConnected);
            Assert.Contains("Disconnect [" + sessionid + "]: NoError", log.ToString());
            // Disconnect removed the session from GatewayService, so a new client cannot reconnect
            // to it either.
            Assert.Equal(ErrorCodeType.GatewayConnectionFailed, client.GetPLCData().Error);
            Assert.Equal(ErrorCodeType.GatewayConnectionFailed, NewClient(ShadowTests.NewFolder()).Reconnect(address, sessionid));
        }

        [Fact]
        public void ReadsAndSetsTheGatewayState()
        {
            GatewayAccess client = Connected();
            Assert.Equal(ErrorCodeType.NoError, client.GetPLCData().Error);
            Assert.Equal(ErrorCodeType.NoError, client.GetConnectionData().Error);
            Assert.Equal(ErrorCodeType.NoError, client.GetPendingStatus().Error);
            // The service is a single instance, so the machine state is one value shared by every
            // session on this host.
            Assert.Equal(ErrorCodeType.NoError, client.SetMachineState(42).Error);
            GetMachineStateMessageResponse state = client.GetMachineState();
            Assert.Equal(ErrorCodeType.NoError, state.Error);
            Assert.Equal(42, state.MachineState);
            client.Disconnect();
        }

        [Fact]
        public void EventMessagesAreQueuedTakenAndCleared()
        {
            GatewayAccess client = Connected();
            EventBusEvent msg = new EventBusEvent();
            msg.Message = "first";
            msg.ComponentID = "Press1";
            Assert.Equal(ErrorCodeType.NoError, client.SendEventMessage(msg).Error);
            // The message is queued with its spaces, but it comes back without them below, so
            // GatewayAccess trims it on one of the two sides.
            Assert.Equal(ErrorCodeType.NoError, client.SendEventMessageXML(" <Event>second</Event> ", "Press2").Error);
            GetPendingEventMessagesResponse taken = client.GetPendingEventMessages(1);
            Assert.Equal("first", taken.Messages[0].Message);
            Assert.Equal("Press1", taken.Messages[0].ComponentID);
            Assert.Single(taken.Messages);
            // Only one message is left after the first take, so asking for 5 takes just that one:
            // Take clamps the count to the queue's length.
            Assert.Equal(new String[] { "<Event>second</Event>" }, client.GetPendingEventMessagesXML(5).Messages);

            Assert.Equal(ErrorCodeType.NoError, client.SendEventMessage(msg).Error);
            Assert.Equal(ErrorCodeType.NoError, client.ClearEventMessages().Error);
            // An empty queue gives an empty array, not null, because Take copies a range of length
            // zero.
            Assert.Empty(client.GetPendingEventMessages(5).Messages);

            msg.Message = "";
            Assert.Equal(ErrorCodeType.GatewayEngineParameterValueRequired, client.SendEventMessage(msg).Error);
            // GatewayService's Take would answer a count of 0 with NoError and an empty array, so
            // this GeneralFailure comes from GatewayAccess.
            Assert.Equal(ErrorCodeType.GeneralFailure, client.GetPendingEventMessages(0).Error);
            client.Disconnect();
        }

        [Fact]
        public void PostToGatewayLogReachesTheLog()
        {
            GatewayAccess client = Connected();
            Assert.Equal(ErrorCodeType.NoError, client.PostToGatewayLog(LogEntryType.Warning, "Door open").Error);
            // Check's log line puts the description first, here "PostToLog" with the entry type
            // and text, then the session in brackets and the error.
            Assert.Contains("PostToLog Warning: Door open [" + client.SessionID + "]: NoError", log.ToString());
            client.Disconnect();
        }
    }
}
