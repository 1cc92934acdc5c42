/*
 * Wraps a WCF net.tcp client for the gateway service so callers can open, resume and close a
 * session and send session-scoped requests. A connect or reconnect call validates its input and
 * builds a channel with security mode None and every size quota raised to int.MaxValue. It can
 * then download, decrypt and load the custom event assembly block by block. It then starts a
 * background thread that sends a keepalive whenever no request has been made for a few seconds.
 * Each session request and each keepalive runs under one lock, and each request pushes the
 * keepalive deadline forward. A failing request or Disconnect stops that thread, which then closes
 * the session and clears the connection state.
 */
using System;
using System.ServiceModel;
using System.Reflection;
using System.Threading;
using System.IO;
using System.Security.Cryptography;
using WAIASGatewayContracts;
using WAIASEventBusFoundation;
using GatewayClientUtilities;

namespace RenriRio
{
    /// <summary>
    /// One instance holds at most one gateway session. Connect, ConnectEx and Reconnect refuse to
    /// run while a session id, a channel or the connected flag is still set. Disconnect or a failed
    /// request must clear that state before the same instance can connect again.
    /// </summary>
    public class GatewayAccess
    {
        /// <summary>
        /// Simple name that LoadAssembly compares case-insensitively, and that the AssemblyResolve
        /// handler matches as a substring.
        /// </summary>
        public const string CUSTOM_MESSAGE_ASSM_NAME = "WAIASCustomEventFoundation";
        /// <summary>
        /// File name of the custom event assembly. It is used for the local copy, the shadow copy
        /// and the case-insensitive lookup in the gateway's component list.
        /// </summary>
        public const string CUSTOM_MESSAGE_ASSM_NAME_FULL = "WAIASCustomEventFoundation.dll";

        /// <summary>
        /// Set only after a session is fully established. The worker's shutdown, KillThread and
        /// requests that find no session id clear it.
        /// </summary>
        private bool prvIsConnected = false;
        /// <summary>
        /// Channel proxy for the current session, where null means no channel. Each connect failure
        /// after channel creation resets it to null so the connect guard lets a later attempt
        /// through.
        /// </summary>
        private IWAIInLineGateway prvConn = null;
        /// <summary>
        /// Serialises session requests with the keepalive thread, so the shared proxy never carries
        /// two of them at once and the keepalive deadline is updated consistently.
        /// </summary>
        private object prvLock = new object();
        /// <summary>
        /// An empty string means no session. Every request checks it first, and the worker clears
        /// it when a keepalive fails or the thread stops.
        /// </summary>
        private string prvSessionID = "";
        /// <summary>
        /// Keepalive thread started by each successful connect or reconnect. It is not joined;
        /// KillThread polls prvIsRunning instead.
        /// </summary>
        private Thread prvThread = null;
        /// <summary>
        /// Stop request for the worker. KillThread sets it, and the worker loop polls it every 100
        /// ms.
        /// </summary>
        private bool prvCancel = false;
        /// <summary>
        /// Handshake flag. The worker sets it on entry and clears it as its last step, and the
        /// connect methods and KillThread poll it to learn when the thread has started or finished.
        /// </summary>
        private bool prvIsRunning = false;
        /// <summary>
        /// Time after which the worker sends a keepalive. Each request and each keepalive moves it
        /// prvKeepaliveFrequency seconds ahead.
        /// </summary>
        private DateTime prvKeepaliveTimeout = DateTime.Now;
        /// <summary>
        /// Keepalive interval in seconds, between 1 and 10 after any connect.
        /// </summary>
        private int prvKeepaliveFrequency = 10;

        /// <summary>
        /// Set only once LoadAssembly has fully validated and initialised the custom event
        /// assembly. While it is non-null, further loads are skipped and the AssemblyResolve
        /// handler can answer.
        /// </summary>
        private Assembly prvCustMsgAssm = null;
        /// <summary>
        /// Reflection handles into the custom assembly's event type. Whenever any validation step
        /// in LoadAssembly fails, they are reset together.
        /// </summary>
        private Type prvCustomMessageTypeType = null;
        private FieldInfo prvCustomMsgIDInvk = null;
        private MethodInfo prvCustomMsgInitInvk = null;
        /// <summary>
        /// Text of the type's constant CustAssemblyID field, read after Initialize has run.
        /// </summary>
        private string prvCustomMessageUID = "";

        /// <summary>
        /// Domain whose AssemblyResolve event Init hooks; it is always the current domain.
        /// </summary>
        private AppDomain prvAppDomain = null;
        /// <summary>
        /// Compares and records shadow copies of component assemblies. Downloads are written to its
        /// ShadowPath.
        /// </summary>
        private AssemblyShadowHandler prvShadowHandler = null;

        /// <summary>
        /// Path of the custom assembly to load after synchronisation. It names the local folder's
        /// file, an existing shadow copy, or the freshly downloaded file.
        /// </summary>
        private string prvCustMsgPath = "";
        /// <summary>
        /// Folder searched for the custom assembly when files are not synchronised. A successful
        /// download repoints it to the shadow folder.
        /// </summary>
        private string prvLocalPath = "";
        private string prvShadowPath = "";

        // key placeholder
        private byte[] prvEncKey = new byte[16];
        // IV placeholder
        private byte[] prvIVdata = new byte[16];

        /// <summary>
        /// Puts the shadow folder under the user's application data, named after the running
        /// program, and uses the current directory for the other paths.
        /// </summary>
        public GatewayAccess()
        {
            this.Init();
        }

        /// <summary>
        /// Uses the current directory as both the inspector path and the local path.
        /// </summary>
        public GatewayAccess(string shadowpath)
        {
            this.Init(shadowpath);
        }

        /// <summary>
        /// Uses the current directory as the inspector path.
        /// </summary>
        public GatewayAccess(string localpath, string shadowpath)
        {
            this.Init(localpath, shadowpath);
        }

        public GatewayAccess(string inspectorpath, string localpath, string shadowpath)
        {
            this.Init(inspectorpath, localpath, shadowpath);
        }

        /// <summary>
        /// Empty until a connect or reconnect succeeds, and empty again once the session ends.
        /// </summary>
        public string SessionID
        {
            get
            {
                return this.prvSessionID;
            }
        }

        /// <summary>
        /// True from the end of a successful connect until a failure or shutdown clears it.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return this.prvIsConnected;
            }
        }

        /// <summary>
        /// Discards the session id and skips file synchronisation.
        /// </summary>
        public ErrorCodeType ConnectEx(string name, string address, int timeout)
        {
            string sessionid = "";

            return (ConnectEx(name, address, timeout, ref sessionid, false));
        }

        /// <summary>
        /// Returns the session id through sessionid but does not synchronise files.
        /// </summary>
        public ErrorCodeType ConnectEx(string name, string address, int timeout, ref string sessionid)
        {

            return (ConnectEx(name, address, timeout, ref sessionid, false));
        }

        /// <summary>
        /// Opens a new session that the gateway keeps for timeout seconds. The steps run in order:
        /// state guard, input checks, channel creation, optional assembly sync and load, the remote
        /// ConnectEx call, then worker start. Every failure after the channel exists resets prvConn
        /// to null, so the instance can try again.
        /// </summary>
        public ErrorCodeType ConnectEx(string name, string address, int timeout, ref string sessionid, bool syncfiles)
        {
            string cname = "";
            string cstring = "";
            int ctr = 0;
            ConnectionResponse resp = null;
            EndpointAddress endpoint = null;
            NetTcpBinding tcpbinding = null;
            ChannelFactory<IWAIInLineGateway> conn = null;
            ThreadStart starter = null;
            DateTime fail;
            ErrorCodeType rc = ErrorCodeType.GeneralFailure;

            // Cleared first so the caller never sees a stale id on any failure return.
            sessionid = "";
            // Refuses to run while any part of an earlier session remains, rather than overwriting
            // it.
            if (this.prvIsConnected || this.prvSessionID != "" || this.prvConn != null)
            {
                return (ErrorCodeType.GeneralFailure);
            }

            if (name == null)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            if (address == null)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }

            if (address.Trim() == "")
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            // timeout must be at least 1 because it also sets the keepalive interval below.
            if (timeout < 1)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            // Name rules: trimmed and uppercased, 1 to 30 characters, only A to Z and 0 to 9. For
            // example " line7 " becomes "LINE7" and passes, while "line_7" fails at the
            // underscore.
            cname = name.Trim().ToUpper();
            if (cname.Length < 1)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            if (cname.Length > 30)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            // A character passes if it lies in A to Z or, failing that, in 0 to 9; any other
            // character ends the call.
            for (ctr = 0; ctr < cname.Length; ctr++)
            {
                if (cname[ctr] < 'A' || cname[ctr] > 'Z')
                {
                    if (cname[ctr] < '0' || cname[ctr] > '9')
                    {
                        return (ErrorCodeType.GatewayEngineParameterValueRequired);
                    }
                }
            }


            cstring = "net.tcp://" + address.Trim() + "/GatewayInterface";

            // A malformed URI makes EndpointAddress throw, which this method returns as
            // GatewayEngineInitializingFailed.
            try
            {
                endpoint = new EndpointAddress(cstring);
            }
            catch
            {
                return (ErrorCodeType.GatewayEngineInitializingFailed);
            }

            // Uses no transport security and lifts every message, buffer and reader quota to
            // int.MaxValue, so large replies such as assembly blocks or event batches are not
            // rejected by the default limits.
            tcpbinding = new NetTcpBinding();
            tcpbinding.Security.Mode = SecurityMode.None;
            tcpbinding.MaxBufferSize = int.MaxValue;
            tcpbinding.MaxReceivedMessageSize = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxDepth = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;


            // CreateChannel only builds the proxy, and WCF opens the connection on the first
            // operation. An unreachable gateway therefore shows up in the remote ConnectEx call
            // below.
            conn = new ChannelFactory<IWAIInLineGateway>(tcpbinding, endpoint);
            try
            {
                this.prvConn = conn.CreateChannel();
            }
            catch
            {
                this.prvConn = null;
                return (ErrorCodeType.GeneralFailure);
            }

            // The custom assembly is loaded at most once per instance, and later connects skip
            // both sync and load. With syncfiles the gateway copy is checked and downloaded if
            // needed, and prvCustMsgPath then names the file to load. Without syncfiles only the
            // local folder is tried. A missing file is not an error.
            if (this.prvCustMsgAssm == null)
            {
                if (syncfiles == true)
                {
                    // GetKnownComponents and the block downloads take no session id, so
                    // synchronisation can run before the session exists. Any sync failure aborts
                    // the connect.
                    rc = this.SynchronizeGatewayFiles();
                    if (rc != ErrorCodeType.NoError)
                    {
                        this.prvConn = null;
                        return (rc);
                    }
                    if (File.Exists(this.prvCustMsgPath) == true)
                    {
                        this.LoadAssembly(this.prvCustMsgPath);
                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(this.prvLocalPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL)) == true)
                    {
                        this.LoadAssembly(Path.Combine(this.prvLocalPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL));
                    }

                }
            }

            try
            {
                // Any exception from the remote call, including an unreachable endpoint, becomes
                // GatewayCommunicationFailed.
                resp = this.prvConn.ConnectEx(cname, timeout);
            }
            catch
            {
                this.prvConn = null;
                return (ErrorCodeType.GatewayCommunicationFailed);
            }
            // A refusal from the gateway is passed back unchanged.
            if (resp.Error != ErrorCodeType.NoError)
            {
                this.prvConn = null;
                this.prvIsConnected = false;
                return (resp.Error);
            }
            // Sends a keepalive every third of the timeout, clamped to 1 to 10 seconds. For
            // example, timeout 12 gives 4, timeout 45 gives 15 and then 10, and timeout 2 gives 0
            // and then 1.
            this.prvKeepaliveFrequency = timeout / 3;

            if (this.prvKeepaliveFrequency < 1)
            {
                this.prvKeepaliveFrequency = 1;
            }
            if (this.prvKeepaliveFrequency > 10)
            {
                this.prvKeepaliveFrequency = 10;
            }

            // The flags are reset before the thread starts, because a leftover prvCancel of true
            // would end the new worker at once.
            this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
            this.prvIsRunning = false;
            this.prvCancel = false;
            starter = new ThreadStart(WorkerThread);
            this.prvThread = new Thread(starter);
            this.prvThread.Start();
            // Waits up to 5 seconds, checking every millisecond, for the worker to report that it
            // is running. The connect succeeds even if that never happens.
            fail = DateTime.Now.AddSeconds(5.0);
            while (fail > DateTime.Now)
            {
                if (this.prvIsRunning == true)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            // The session id is published only now. Requests treat an empty id as not connected.
            this.prvSessionID = resp.SessionID;
            sessionid = this.prvSessionID;
            this.prvIsConnected = true;
            return (ErrorCodeType.NoError);
        }

        /// <summary>
        /// Discards the session id and skips file synchronisation.
        /// </summary>
        public ErrorCodeType Connect(string name, string address)
        {
            string sessionid = "";

            return (Connect(name, address, ref sessionid, false));
        }

        /// <summary>
        /// Returns the session id but does not synchronise files.
        /// </summary>
        public ErrorCodeType Connect(string name, string address, ref string sessionid)
        {
            
            return (this.Connect(name, address, ref sessionid, false));
        }

        /// <summary>
        /// Follows the same sequence as ConnectEx, but the gateway's Connect takes no timeout and
        /// the keepalive interval is fixed at 10 seconds.
        /// </summary>
        public ErrorCodeType Connect(string name, string address, ref string sessionid, bool syncfiles)
        {
            string cname = "";
            string cstring = "";
            int ctr = 0;
            ConnectionResponse resp = null;
            EndpointAddress endpoint = null;
            NetTcpBinding tcpbinding = null;
            ChannelFactory<IWAIInLineGateway> conn = null;
            ThreadStart starter = null;
            DateTime fail;
            ErrorCodeType rc = ErrorCodeType.NoError;

            sessionid = "";
            if (this.prvIsConnected || this.prvSessionID != "" || this.prvConn != null)
            {
                return (ErrorCodeType.GeneralFailure);
            }

            if (name == null)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            if (address == null)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }

            if (address.Trim() == "")
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            cname = name.Trim().ToUpper();
            if (cname.Length < 1)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            if (cname.Length > 30)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            for (ctr = 0; ctr < cname.Length; ctr++)
            {
                if (cname[ctr] < 'A' || cname[ctr] > 'Z')
                {
                    if (cname[ctr] < '0' || cname[ctr] > '9')
                    {
                        return (ErrorCodeType.GatewayEngineParameterValueRequired);
                    }
                }
            }


            cstring = "net.tcp://" + address.Trim() + "/GatewayInterface";
            // Unlike in ConnectEx, this constructor call is not wrapped, so a malformed address
            // reaches the caller as an exception.
            endpoint = new EndpointAddress(cstring);
            tcpbinding = new NetTcpBinding();
            tcpbinding.Security.Mode = SecurityMode.None;
            tcpbinding.MaxBufferSize = int.MaxValue;
            tcpbinding.MaxReceivedMessageSize = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxDepth = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;


            conn = new ChannelFactory<IWAIInLineGateway>(tcpbinding, endpoint);
            try
            {
                this.prvConn = conn.CreateChannel();
            }
            catch (Exception )
            {
                this.prvConn = null;
                return (ErrorCodeType.GeneralFailure);
            }

            // Assembly handling matches ConnectEx: at most once per instance, optional sync first,
            // and a missing file is ignored.
            if(this.prvCustMsgAssm == null)
            {
                if(syncfiles == true)
                {
                    rc = this.SynchronizeGatewayFiles();
                    if(rc != ErrorCodeType.NoError)
                    {
                        this.prvConn = null;
                        return (rc);
                    }
                    if(File.Exists(this.prvCustMsgPath) == true)
                    {
                        this.LoadAssembly(this.prvCustMsgPath);
                    }
                }
                else
                {
                    if (File.Exists(Path.Combine(this.prvLocalPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL)) == true)
                    {
                        this.LoadAssembly(Path.Combine(this.prvLocalPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL));
                    }

                }
            }

            try
            {
                resp = this.prvConn.Connect(cname);
            }
            catch (Exception )
            {
                this.prvConn = null;
                return (ErrorCodeType.GatewayCommunicationFailed);
            }
            if (resp.Error != ErrorCodeType.NoError)
            {
                this.prvConn = null;
                this.prvIsConnected = false;
                return (resp.Error);
            }
            // The interval is fixed because this connect has no timeout to derive one from.
            this.prvKeepaliveFrequency = 10;
            this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
            this.prvIsRunning = false;
            this.prvCancel = false;
            starter = new ThreadStart(this.WorkerThread);
            this.prvThread = new Thread(starter);
            this.prvThread.Start();
            fail = DateTime.Now.AddSeconds(5.0);
            while (fail > DateTime.Now)
            {
                if (this.prvIsRunning == true)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            this.prvSessionID = resp.SessionID;
            sessionid = this.prvSessionID;
            this.prvIsConnected = true;
            return (ErrorCodeType.NoError);
        }

        /// <summary>
        /// Stops the worker, which sends Disconnect for the session and clears all connection
        /// state. If no worker is running, the state is cleared directly. The call can block for up
        /// to 30 seconds.
        /// </summary>
        public void Disconnect()
        {
            this.KillThread();
        }

        /// <summary>
        /// Resumes an existing gateway session by its id on a new channel, without synchronising
        /// files or loading the custom assembly. The keepalive interval comes from the timeout the
        /// gateway reports, clamped like in ConnectEx. For example, a reported 30 gives 10 and a
        /// reported 6 gives 2.
        /// </summary>
        public ErrorCodeType Reconnect(string address, string sessionid)
        {
            string cstring = "";
            ConnectionResponse resp = null;
            EndpointAddress endpoint = null;
            NetTcpBinding tcpbinding = null;
            ChannelFactory<IWAIInLineGateway> conn = null;
            ThreadStart starter = null;
            DateTime fail;

            if (this.prvIsConnected || this.prvSessionID != "" || this.prvConn != null)
            {
                return (ErrorCodeType.GeneralFailure);
            }

            if (sessionid == null)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }

            if (sessionid == "")
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }

            if (address == null)
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            if (address.Trim() == "")
            {
                return (ErrorCodeType.GatewayEngineParameterValueRequired);
            }
            cstring = "net.tcp://" + address.Trim() + "/GatewayInterface";

            endpoint = new EndpointAddress(cstring);
            tcpbinding = new NetTcpBinding();
            tcpbinding.Security.Mode = SecurityMode.None;
            tcpbinding.MaxBufferSize = int.MaxValue;
            tcpbinding.MaxReceivedMessageSize = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxDepth = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;

            conn = new ChannelFactory<IWAIInLineGateway>(tcpbinding, endpoint);
            try
            {
                this.prvConn = conn.CreateChannel();
            }
            catch
            {
                this.prvConn = null;
                return (ErrorCodeType.GeneralFailure);
            }

            try
            {
                resp = this.prvConn.Reconnect(sessionid);
            }
            catch
            {
                this.prvConn = null;
                return (ErrorCodeType.GatewayCommunicationFailed);
            }

            if (resp.Error != ErrorCodeType.NoError)
            {
                this.prvConn = null;
                this.prvIsConnected = false;
                return (resp.Error);
            }

            this.prvKeepaliveFrequency = Math.Max(1, Math.Min(10, resp.Timeout / 3));
            this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
            this.prvIsRunning = false;
            this.prvCancel = false;
            starter = new ThreadStart(this.WorkerThread);
            this.prvThread = new Thread(starter);
            this.prvThread.Start();
            fail = DateTime.Now.AddSeconds(5.0);
            while (fail > DateTime.Now)
            {
                if (this.prvIsRunning == true)
                {
                    break;
                }
                Thread.Sleep(1);
            }
            this.prvSessionID = resp.SessionID;
            sessionid = this.prvSessionID;
            this.prvIsConnected = true;
            return (ErrorCodeType.NoError);
        }

        /// <summary>
        /// Sets the pattern the read requests share. An empty session id fails fast and marks the
        /// instance disconnected. Otherwise the call runs under prvLock after the keepalive
        /// deadline is pushed forward, so the worker does not send a keepalive right after a
        /// request. If the proxy throws, the fresh response carries GeneralFailure and the session
        /// is torn down.
        /// </summary>
        public GetPLCDataResponse GetPLCData()
        {
            GetPLCDataResponse resp = new GetPLCDataResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.GetPLCData(this.prvSessionID);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }

            }

            // Called outside the lock because KillThread waits for the worker to finish, and the
            // worker's shutdown needs prvLock.
            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Uses the same lock, deadline and failure handling as GetPLCData.
        /// </summary>
        public GetConnectionDataResponse GetConnectionData()
        {
            GetConnectionDataResponse resp = new GetConnectionDataResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
                try
                {
                    resp = this.prvConn.GetConnectionData(this.prvSessionID);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }

            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Uses the same lock, deadline and failure handling as GetPLCData.
        /// </summary>
        public GetPendingStatusResponse GetPendingStatus()
        {
            GetPendingStatusResponse resp = new GetPendingStatusResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.GetPendingStatus(this.prvSessionID);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }

            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Rejects a maxmsgcount below 1 before looking at the session. Unlike in GetPLCData, an
        /// empty session id returns GatewayConnectionFailed here without clearing prvIsConnected.
        /// </summary>
        public GetPendingEventMessagesResponse GetPendingEventMessages(int maxmsgcount)
        {
            GetPendingEventMessagesResponse resp = new GetPendingEventMessagesResponse();
            bool kill = false;

            if (maxmsgcount < 1)
            {
                resp.Error = ErrorCodeType.GeneralFailure;
                return (resp);
            }

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.GetPendingEventMessages(this.prvSessionID, maxmsgcount);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }
            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// XML form of GetPendingEventMessages, with the same checks and failure handling.
        /// </summary>
        public GetPendingEventMessagesResponseXML GetPendingEventMessagesXML(int maxmsgcount)
        {
            GetPendingEventMessagesResponseXML resp = new GetPendingEventMessagesResponseXML();
            bool kill = false;

            if (maxmsgcount < 1)
            {
                resp.Error = ErrorCodeType.GeneralFailure;
                return (resp);
            }

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.GetPendingEventMessagesXML(this.prvSessionID, maxmsgcount);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }
            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Requires a non-empty message text and a non-null component id. A failing proxy call only
        /// reports GeneralFailure and, unlike the read requests, does not stop the worker. An empty
        /// session id leaves prvIsConnected untouched.
        /// </summary>
        public SendEventMessageResponse SendEventMessage(EventBusEvent msg)
        {
            SendEventMessageResponse resp = new SendEventMessageResponse();

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                return (resp);
            }

            if (msg == null)
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }
            if (msg.Message == null)
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }
            if (msg.Message == "")
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }

            if (msg.ComponentID == null)
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
                try
                {
                    resp = this.prvConn.SendEventMessage(this.prvSessionID, msg);
                }
                catch
                {
                    resp.Error = ErrorCodeType.GeneralFailure;
                }
            }

            return (resp);
        }

        /// <summary>
        /// Trims the message and destination before sending. A whitespace-only message is rejected,
        /// but an empty destination is passed on. Failures do not stop the worker.
        /// </summary>
        public SendEventMessageResponse SendEventMessageXML(string msg, string destination)
        {
            SendEventMessageResponse resp = new SendEventMessageResponse();

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                return (resp);
            }

            if (msg == null)
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }
            if (msg.Trim() == "")
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }
            if (destination == null)
            {
                resp.Error = ErrorCodeType.GatewayEngineParameterValueRequired;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
                try
                {
                    resp = this.prvConn.SendEventMessageXML(this.prvSessionID, msg.Trim(), destination.Trim());
                }
                catch
                {
                    resp.Error = ErrorCodeType.GeneralFailure;
                }
            }

            return (resp);
        }

        /// <summary>
        /// Uses the same pattern as GetPLCData, including teardown on a proxy failure.
        /// </summary>
        public GetMachineStateMessageResponse GetMachineState()
        {
            GetMachineStateMessageResponse resp = new GetMachineStateMessageResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.GetMachineState(this.prvSessionID);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }

            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Uses the same pattern as GetPLCData. The machine state value is forwarded without a
        /// range check.
        /// </summary>
        public SetMachineStateMessageResponse SetMachineState(int machinestate)
        {
            SetMachineStateMessageResponse resp = new SetMachineStateMessageResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.SetMachineState(this.prvSessionID, machinestate);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }

            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Uses the same pattern as GetPLCData, including teardown on a proxy failure.
        /// </summary>
        public ClearEventMessagesResponse ClearEventMessages()
        {
            ClearEventMessagesResponse resp = new ClearEventMessagesResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.ClearEventMessages(this.prvSessionID);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }
            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Uses the same pattern as GetPLCData. The entry type and text are forwarded without
        /// checks, including a null text.
        /// </summary>
        public PostToLogResponse PostToGatewayLog(LogEntryType entrytype, string text)
        {
            PostToLogResponse resp = new PostToLogResponse();
            bool kill = false;

            if (this.prvSessionID == "")
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                this.prvIsConnected = false;
                return (resp);
            }

            lock (this.prvLock)
            {
                this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);

                try
                {
                    resp = this.prvConn.PostToLog(this.prvSessionID, entrytype, text);
                }
                catch
                {
                    kill = true;
                    resp.Error = ErrorCodeType.GeneralFailure;
                }
            }

            if (kill == true)
            {
                this.KillThread();
            }

            return (resp);
        }

        /// <summary>
        /// Keepalive loop. Every 100 ms it checks the deadline and, when one is due, sends
        /// KeepAlive under prvLock and moves the deadline on. A failed keepalive marks the session
        /// dead and leaves the loop without calling Disconnect. Whether the loop was cancelled or
        /// failed, the final block clears the channel, session and flags, and prvIsRunning goes
        /// false last, which is what KillThread waits for.
        /// </summary>
        private void WorkerThread()
        {
            bool kill = false;

            // Tells the waiting connect method that the thread has started.
            this.prvIsRunning = true;
            while (this.prvCancel == false)
            {
                if (DateTime.Now >= this.prvKeepaliveTimeout)
                {
                    lock (this.prvLock)
                    {
                        try
                        {
                            this.prvConn.KeepAlive(this.prvSessionID);
                        }
                        catch
                        {
                            // kill records that the channel is broken so Disconnect is skipped.
                            // break leaves the while loop, which also releases the lock.
                            kill = true;
                            this.prvSessionID = "";
                            this.prvIsConnected = false;
                            break;
                        }
                        this.prvKeepaliveTimeout = DateTime.Now.AddSeconds(this.prvKeepaliveFrequency);
                    }
                }
                Thread.Sleep(100);
            }
            lock (this.prvLock)
            {
                if (kill == false)
                {
                    try
                    {
                        // Errors from Disconnect are ignored because the state is cleared either
                        // way.
                        this.prvConn.Disconnect(this.prvSessionID);
                    }
                    catch
                    {
                    }
                }
                this.prvConn = null;
                this.prvIsConnected = false;
                this.prvSessionID = "";
                this.prvIsRunning = false;
            }
        }

        /// <summary>
        /// If no worker is running, clears the connection state itself. Otherwise it asks the
        /// worker to stop and waits up to 30 seconds, polling every 10 ms, for prvIsRunning to
        /// drop, and the worker does the clearing. If the wait runs out, the method returns with
        /// the state still set.
        /// </summary>
        private void KillThread()
        {
            DateTime expire = DateTime.Now;

            if (this.prvIsRunning == false)
            {
                this.prvIsConnected = false;
                prvSessionID = "";
                this.prvConn = null;
                return;
            }
            this.prvCancel = true;
            expire = DateTime.Now.AddSeconds(30.0);
            while (expire > DateTime.Now)
            {
                if (this.prvIsRunning == false)
                {
                    break;
                }
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Loads the custom assembly from a file path. It returns silently when an assembly is
        /// already loaded, when the path is null, blank or missing, or when LoadFrom throws.
        /// Otherwise validation continues in the Assembly overload.
        /// </summary>
        private void LoadAssembly(string custmsgassmpath)
        {
            Assembly msgassm = null;

            if (this.prvCustMsgAssm != null)
            {
                return;
            }

            if (custmsgassmpath == null)
            {
                return;
            }
            if (custmsgassmpath.Trim() == "")
            {
                return;
            }
            if (File.Exists(custmsgassmpath.Trim()) == false)
            {
                return;
            }

            try
            {
                msgassm = Assembly.LoadFrom(custmsgassmpath.Trim());
            }
            catch (Exception )
            {
                return;
            }

            if (msgassm != null)
            {
                this.LoadAssembly(msgassm);
            }
        }

        /// <summary>
        /// Accepts the assembly only if its simple name matches and it has type
        /// WAIASCustomEventFoundation.ASCustomEventMessageType with a field CustAssemblyID and a
        /// method Initialize. Initialize is called with GenericEventMessageType.EventXRef, and then
        /// the field's constant value becomes prvCustomMessageUID. A failed step resets the
        /// reflection fields and leaves prvCustMsgAssm null, so a later connect can try again.
        /// </summary>
        private void LoadAssembly(Assembly assm)
        {
            int ctr = 0;
            System.Object resp = null;
            AssemblyName assname = null;

            if (assm == null)
            {
                return;
            }

            if (this.prvCustMsgAssm != null)
            {
                return;
            }

            assname = assm.GetName();
            // Rejects an assembly with any other simple name, whatever it contains.
            if (assname.Name.ToLower() != GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME.ToLower())
            {
                return;
            }

            this.prvCustomMessageTypeType = assm.GetType("WAIASCustomEventFoundation.ASCustomEventMessageType");
            if (this.prvCustomMessageTypeType == null)
            {
                return;
            }

            try
            {
                this.prvCustomMsgIDInvk = this.prvCustomMessageTypeType.GetField("CustAssemblyID");
                this.prvCustomMsgInitInvk = this.prvCustomMessageTypeType.GetMethod("Initialize");
            }
            catch (Exception )
            {
                this.prvCustomMessageTypeType = null;
                this.prvCustomMsgIDInvk = null;
                this.prvCustomMsgInitInvk = null;
                return;
            }
            if (this.prvCustomMsgIDInvk == null || this.prvCustomMsgInitInvk == null)
            {
                this.prvCustomMessageTypeType = null;
                this.prvCustomMsgIDInvk = null;
                this.prvCustomMsgInitInvk = null;
                return;
            }

            try
            {
                // The null target means Initialize must be static. ctr counts the two steps that
                // must both succeed.
                this.prvCustomMsgInitInvk.Invoke(null, new object[] { GenericEventMessageType.EventXRef });
                ctr++;
            }
            catch
            {
                this.prvCustomMessageTypeType = null;
                this.prvCustomMsgIDInvk = null;
                this.prvCustomMsgInitInvk = null;
                return;
            }

            try
            {
                // GetRawConstantValue throws unless the field is a constant, so a plain static
                // field fails here.
                resp = this.prvCustomMsgIDInvk.GetRawConstantValue();
                this.prvCustomMessageUID = resp.ToString();
                ctr++;
            }
            catch
            {
                this.prvCustomMessageTypeType = null;
                this.prvCustomMsgIDInvk = null;
                this.prvCustomMsgInitInvk = null;
                return;
            }

            if (ctr < 2)
            {
                this.prvCustomMessageTypeType = null;
                this.prvCustomMsgIDInvk = null;
                this.prvCustomMsgInitInvk = null;
                this.prvCustomMessageUID = "";
                return;
            }


            // Set last, so the resolve handler and the once-only guard see the assembly only after
            // it has been initialised.
            this.prvCustMsgAssm = assm;
        }

        /// <summary>
        /// Builds the shadow folder from application data, fixed subfolders and the program's
        /// friendly name, so each program gets its own synchronised copy.
        /// </summary>
        private void Init()
        {
            string shadowpath = "";
            string progname = "";

            progname = AppDomain.CurrentDomain.FriendlyName;
            shadowpath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SOLLETIX");

            shadowpath = Path.Combine(shadowpath, "Automation Server System");

            shadowpath = Path.Combine(shadowpath, "Sychronized Assemblies");

            shadowpath = Path.Combine(shadowpath, progname);
            this.Init(shadowpath);
        }

        private void Init(string shadowpath)
        {
            this.Init(Environment.CurrentDirectory, Environment.CurrentDirectory, shadowpath);
        }

        private void Init(string localpath, string shadowpath)
        {
            this.Init(Environment.CurrentDirectory, localpath, shadowpath);
        }

        /// <summary>
        /// All the other Init overloads end here. The AssemblyResolve subscription is added per
        /// instance and lets the runtime obtain the custom assembly once LoadAssembly has accepted
        /// it. localpath and shadowpath must not be null, because they are trimmed.
        /// </summary>
        private void Init(string inspectorpath, string localpath, string shadowpath)
        {
            this.prvShadowHandler = new AssemblyShadowHandler(inspectorpath, localpath, shadowpath);
            this.prvLocalPath = localpath.Trim();
            this.prvShadowPath = shadowpath.Trim();
            this.prvAppDomain = AppDomain.CurrentDomain;
            this.prvAppDomain.AssemblyResolve += new ResolveEventHandler(prvAppDomain_AssemblyResolve);
        }

        /// <summary>
        /// Ensures the custom event assembly to load matches the gateway's copy. It has the shadow
        /// handler check components, fetches the gateway's component list, and lets
        /// CheckKnownComponentStatus decide whether to download. A download fetches hex blocks,
        /// decrypts each one and appends it to the file in the shadow folder. It then compares a
        /// Crc16 checksum of the file with the gateway's value. On success prvLocalPath and
        /// prvCustMsgPath point at the shadow copy.
        /// </summary>
        private ErrorCodeType SynchronizeGatewayFiles()
        {
            GetKnownComponentsResponse resp = null;
            ComponentAssemblyResponse assemresp = null;
            int msgchecksum = 0;
            int assmchecksum = 0;
            ErrorCodeType rc = ErrorCodeType.GeneralFailure;
            bool download = false;
            BinaryWriter mfile = null;
            string tpath = "";

            byte[] mdata = null;
            string session = "";
            int blocksize = 0;

            // Default load path. CheckKnownComponentStatus may replace it with an existing shadow
            // copy, and a download replaces it with the new file.
            this.prvCustMsgPath = Path.Combine(this.prvLocalPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL);

            if (this.prvShadowHandler.CheckComponents() == false)
            {
                return (ErrorCodeType.GatewayEngineShadowingFailed);
            }

            try
            {
                resp = this.prvConn.GetKnownComponents();
            }
            catch (Exception)
            {
                return (ErrorCodeType.GatewayServiceRequestFailed);
            }

            if (resp == null)
            {
                return (ErrorCodeType.GatewayEngineShadowingFailed);
            }

            if (resp.Error != ErrorCodeType.NoError)
            {
                return (ErrorCodeType.GatewayEngineShadowingFailed);
            }

            rc = this.CheckKnownComponentStatus(resp, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL, ref download, ref msgchecksum);
            if (rc != ErrorCodeType.NoError)
            {
                return (rc);
            }


            // Nothing to fetch, because prvCustMsgPath already names a matching shadow copy.
            if (download == false)
            {
                return (ErrorCodeType.NoError);
            }

            try
            {
                // The entry is found again by case-insensitive name. CheckKnownComponentStatus has
                // already confirmed that it exists, so Find returns an entry here.
                assemresp = this.prvConn.GetFirstBlockOfComponentAssembly(Array.Find(resp.FileList, entry => entry.Name.ToUpper() == GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL.ToUpper()).UID);
            }
            catch (Exception )
            {
                return (ErrorCodeType.GeneralFailure);
            }
            if (assemresp == null)
            {
                return (ErrorCodeType.GeneralFailure);
            }

            if (assemresp.Error != ErrorCodeType.NoError)
            {
                return (assemresp.Error);
            }
            // The block size from the first reply is reused to split the file when computing the
            // checksum.
            blocksize = assemresp.BlockSize;

            tpath = Path.Combine(this.prvShadowHandler.ShadowPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL);

            try
            {
                // File.Create overwrites any earlier copy in the shadow folder.
                mfile = new BinaryWriter(File.Create(tpath));
            }
            catch (Exception )
            {
                return (ErrorCodeType.GatewayEngineFileSystemError);
            }

            if (mfile == null)
            {
                return (ErrorCodeType.GatewayEngineFileSystemError);
            }

            // Each block is a hex string that DecryptData turns into at most 64 KiB of plain
            // bytes. A null result means the block was malformed or failed to decrypt.
            mdata = this.DecryptData(assemresp.BlockData);
            if (mdata == null)
            {
                mfile.Close();
                mfile.Dispose();
                return (ErrorCodeType.GatewayEngineCryptoError);
            }

            try
            {
                mfile.Write(mdata);
            }
            catch (Exception )
            {
                mfile.Close();
                mfile.Dispose();
                return (ErrorCodeType.GatewayEngineUnableToWriteFile);
            }

            // Later blocks are requested by the download session id from the first reply, not by
            // the component UID.
            session = assemresp.SessionID;

            // Blocks arrive in order until one is flagged LastBlock, so a single-block file skips
            // this loop.
            while (assemresp.LastBlock == false)
            {

                try
                {
                    assemresp = this.prvConn.GetNextBlockOfComponentAssembly(session);
                }
                catch (Exception )
                {
                    mfile.Close();
                    mfile.Dispose();
                    return (ErrorCodeType.GeneralFailure);
                }

                mdata = this.DecryptData(assemresp.BlockData);
                if (mdata == null)
                {
                    mfile.Close();
                    mfile.Dispose();
                    return (ErrorCodeType.GatewayEngineCryptoError);
                }

                try
                {
                    mfile.Write(mdata);
                }
                catch (Exception )
                {
                    mfile.Close();
                    mfile.Dispose();
                    return (ErrorCodeType.GatewayEngineUnableToWriteFile);
                }
            }

            // The writer must be closed before the checksum reads the file back.
            mfile.Close();
            mfile.Dispose();

            // A missing or unreadable file gives -1, which fails the comparison.
            assmchecksum = this.CalculateFileChecksum(tpath, blocksize);
            if (msgchecksum != assmchecksum)
            {
                return (ErrorCodeType.GatewayEngineChecksumError);
            }
            // Later connects without sync also look in the shadow folder from now on.
            this.prvLocalPath = this.prvShadowHandler.ShadowPath;
            this.prvCustMsgPath = Path.Combine(this.prvShadowHandler.ShadowPath, GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME_FULL);


            return (ErrorCodeType.NoError);
        }

        /// <summary>
        /// Looks up name in the gateway's file list case-insensitively and requires the entry to be
        /// active. checksum receives the gateway's value whenever NoError is returned. download
        /// stays true unless the shadow handler reports an entry with the same name whose UID
        /// equals the gateway's FileUID; then prvCustMsgPath is set to that entry's path. For
        /// example, FileUID X with a shadow UID of X means no download, while a shadow UID of Y
        /// means a download.
        /// </summary>
        private ErrorCodeType CheckKnownComponentStatus(GetKnownComponentsResponse msg, string name, 
            ref bool download, ref int checksum)
        {
            ASComponentAssenblyEntry assmentry = null;
            int fctr = 0;
            ShadowedComponentEntry[] ents = null;

            download = false;

            if (msg == null)
            {
                return (ErrorCodeType.GatewayEngineInvalidComponentData);
            }
            if (msg.FileList == null)
            {
                return (ErrorCodeType.GatewayEngineInvalidComponentData);
            }
            if (name == null)
            {
                return (ErrorCodeType.GatewayEngineInvalidComponentData);
            }
            if (name.Trim() == "")
            {
                return (ErrorCodeType.GatewayEngineInvalidComponentData);
            }

            for (fctr = 0; fctr < msg.FileList.Length; fctr++)
            {
                if (msg.FileList[fctr].Name.ToUpper() == name.Trim().ToUpper())
                {
                    assmentry = msg.FileList[fctr];
                    break;
                }
            }
            if (assmentry == null)
            {
                return (ErrorCodeType.GatewayEngineComponentNotFound);
            }
            if (assmentry.Active == false)
            {
                return (ErrorCodeType.GatewayEngineComponentInactive);
            }
            // No shadow results means nothing is cached locally, so a download is required.
            ents = this.prvShadowHandler.GetResults();
            if (ents == null)
            {
                checksum = assmentry.Checksum;
                download = true;
                return (ErrorCodeType.NoError);
            }

            download = true;
            for (fctr = 0; fctr < ents.Length; fctr++)
            {
                if (ents[fctr].Name.ToUpper() == name.Trim().ToUpper() && ents[fctr].UID == assmentry.FileUID)
                {
                    this.prvCustMsgPath = ents[fctr].ItemPath;
                    download = false;
                    break;
                }
            }
            checksum = assmentry.Checksum;

            return (ErrorCodeType.NoError);
        }

        /// <summary>
        /// Turns a hex string into bytes and decrypts them with AES, using the stored key and IV
        /// and the CBC mode and PKCS7 padding that Aes.Create defaults to. The plain data starts
        /// with a 4-byte Int32 length, followed by the payload that is returned. The length must be
        /// 1 to 65536, and any invalid input or decryption error yields null.
        /// </summary>
        private byte[] DecryptData(string data)
        {
            byte[] retval = null;
            byte[] sdata = null;
            int rlen = 0;
            int ictr = 0;
            int octr = 0;
            string dta = "";
            byte[] cdata = null;
            MemoryStream msdta = null;
            Aes aesAlg = null;
            CryptoStream csdta = null;

            if (data == null)
            {
                return (null);
            }
            dta = data.Trim();
            if (dta == "")
            {
                return (null);
            }
            // Needs at least 8 hex characters (4 bytes) and an even count, so every byte has two
            // digits.
            if (dta.Length < 8)
            {
                return (null);
            }
            if (dta.Length % 2 != 0)
            {
                return (null);
            }
            octr = 0;
            sdata = new byte[dta.Length / 2];
            for (ictr = 0; ictr < dta.Length; ictr += 2)
            {
                try
                {
                    // Convert.ToByte with base 16 accepts the 0x prefix, so "4A" becomes 0x4A,
                    // which is 74. A non-hex pair throws, and the method returns null.
                    sdata[octr] = Convert.ToByte("0x" + dta.Substring(ictr, 2), 16);
                }
                catch
                {
                    return (null);
                }
                octr++;
            }

            msdta = new MemoryStream();

            aesAlg = Aes.Create();

            // A decryptor in write mode: ciphertext written in comes out as plaintext in msdta.
            // Closing csdta flushes the final block, so it must happen before ToArray.
            csdta = new CryptoStream(msdta, aesAlg.CreateDecryptor(this.prvEncKey, this.prvIVdata), CryptoStreamMode.Write);
            try
            {
                csdta.Write(sdata, 0, sdata.Length);
            }
            catch
            {
                csdta.Close();
                csdta.Dispose();
                msdta.Close();
                msdta.Dispose();
                aesAlg.Dispose();
                return (null);
            }
            csdta.Close();
            csdta.Dispose();
            try
            {
                cdata = msdta.ToArray();
            }
            catch
            {
                msdta.Close();
                msdta.Dispose();
                aesAlg.Dispose();
                return (null);
            }

            msdta.Close();
            msdta.Dispose();
            aesAlg.Dispose();

            // The length prefix is read in platform byte order, which is little-endian on common
            // platforms. For example, bytes 00 10 00 00 give 4096, so bytes 4 to 4099 are
            // returned.
            rlen = BitConverter.ToInt32(cdata, 0);
            // Caps a block at 64 KiB and rejects a length of zero or below.
            if (rlen > (64 * 1024))
            {
                return (null);
            }
            if (rlen < 1)
            {
                return (null);
            }

            retval = new byte[rlen];
            System.Array.Copy(cdata, 4, retval, 0, rlen);
            return (retval);
        }

        /// <summary>
        /// Reads the whole file and feeds it to Crc16 in chunks of blocksize. The first chunk goes
        /// through ComputeChecksumFirst and each later chunk through ComputeChecksumNext, together
        /// with the running value. For a 10000-byte file and a blocksize of 4096, the chunk lengths
        /// are 4096, 4096 and 1808. Returns -1 if the file is missing or unreadable.
        /// </summary>
        private int CalculateFileChecksum(string file, int blocksize)
        {
            byte[] fdata = null;
            int ctr = 0;
            int chksum = 0;
            Crc16 crc = null;

            if (File.Exists(file.Trim()) == false)
            {
                return (-1);
            }

            try
            {
                fdata = File.ReadAllBytes(file.Trim());
            }
            catch
            {
                return (-1);
            }

            crc = new Crc16();
            // A file no longer than blocksize is checksummed in one piece, and the loop below does
            // not run.
            if (ctr + blocksize < fdata.Length)
            {
                chksum = crc.ComputeChecksumFirst(fdata, blocksize);
            }
            else
            {
                chksum = crc.ComputeChecksumFirst(fdata, fdata.Length);
            }
            ctr += blocksize;
            for (; ctr < fdata.Length; ctr += blocksize)
            {
                if (ctr + blocksize < fdata.Length)
                {
                    chksum = crc.ComputeChecksumNext(chksum, fdata, blocksize);
                }
                else
                {
                    chksum = crc.ComputeChecksumNext(chksum, fdata, (fdata.Length - ctr));
                }
            }
            return (chksum);
        }

        /// <summary>
        /// The runtime calls this when it cannot resolve an assembly itself. Once a custom assembly
        /// is loaded, any requested name that contains its simple name, ignoring case, gets that
        /// assembly, so a full display name with version and culture still matches. Otherwise null
        /// lets resolution fall through to other handlers or fail.
        /// </summary>
        private Assembly prvAppDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (prvCustMsgAssm != null)
            {
                if (args.Name.ToLower().IndexOf(GatewayAccess.CUSTOM_MESSAGE_ASSM_NAME.ToLower()) > -1)
                {
                    return (prvCustMsgAssm);
                }
            }
            return (null);
        }

    }
}
