// Stand-in for the gateway service, which is not part of this project: a console program that hosts
// IWAIInLineGateway over net.tcp on 127.0.0.1 and writes one line per call saying what it did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using GatewayClientUtilities;
using WAIASEventBusFoundation;
using WAIASGatewayContracts;
using WAIASSCAInspector;

namespace GatewayServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class GatewayService : IWAIInLineGateway
    {
        private const int BLOCK_SIZE = 1024;

        // The same placeholder key and IV that GatewayAccess holds.
        private byte[] prvEncKey = new byte[16];
        private byte[] prvIVdata = new byte[16];

        private String prvFolder;
        private TextWriter prvLog;
        private Dictionary<String, int> prvSessions = new Dictionary<String, int>();
        private Dictionary<String, String> prvComponents = new Dictionary<String, String>();
        private Dictionary<String, MemoryStream> prvDownloads = new Dictionary<String, MemoryStream>();
        private List<EventBusEvent> prvEvents = new List<EventBusEvent>();
        private int prvMachineState = 0;

        public GatewayService(String folder, TextWriter log)
        {
            prvFolder = folder;
            prvLog = TextWriter.Synchronized(log);
        }

        /// <summary>
        /// Opens the service at net.tcp://127.0.0.1:port/GatewayInterface with the binding that
        /// GatewayAccess uses.
        /// </summary>
        public static ServiceHost Start(int port, String folder, TextWriter log)
        {
            NetTcpBinding tcpbinding = new NetTcpBinding();
            tcpbinding.Security.Mode = SecurityMode.None;
            tcpbinding.MaxBufferSize = int.MaxValue;
            tcpbinding.MaxReceivedMessageSize = (long)(int.MaxValue);
            tcpbinding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            tcpbinding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            ServiceHost host = new ServiceHost(new GatewayService(folder, log));
            host.AddServiceEndpoint(typeof(IWAIInLineGateway), tcpbinding, "net.tcp://127.0.0.1:" + port + "/GatewayInterface");
            host.Open();
            return host;
        }

        public static void Main(String[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]), args[1], Console.Out);
            Console.WriteLine("Gateway listening on 127.0.0.1:" + args[0] + ", components from " + args[1] + "; press Enter to stop.");
            Console.ReadLine();
            host.Close();
        }

        private ErrorCodeType Check(String sessionid, String did)
        {
            ErrorCodeType error = prvSessions.ContainsKey(sessionid ?? "") ? ErrorCodeType.NoError : ErrorCodeType.GatewayConnectionFailed;
            prvLog.WriteLine(did + " [" + sessionid + "]: " + error);
            return error;
        }

        private ConnectionResponse Open(String name, int timeout)
        {
            ConnectionResponse resp = new ConnectionResponse();
            resp.SessionID = Guid.NewGuid().ToString("N");
            resp.Timeout = timeout;
            prvSessions[resp.SessionID] = timeout;
            prvLog.WriteLine("Connect " + name + ": session " + resp.SessionID + ", timeout " + timeout);
            return resp;
        }

        public ConnectionResponse Connect(String name)
        {
            return Open(name, 30);
        }

        public ConnectionResponse ConnectEx(String name, int timeout)
        {
            return Open(name, timeout);
        }

        public ConnectionResponse Reconnect(String sessionid)
        {
            ConnectionResponse resp = new ConnectionResponse();
            resp.Error = Check(sessionid, "Reconnect");
            if (resp.Error == ErrorCodeType.NoError)
            {
                resp.SessionID = sessionid;
                resp.Timeout = prvSessions[sessionid];
            }
            return resp;
        }

        public void KeepAlive(String sessionid)
        {
            if (Check(sessionid, "KeepAlive") != ErrorCodeType.NoError)
            {
                throw new FaultException("Unknown session");
            }
        }

        public void Disconnect(String sessionid)
        {
            if (Check(sessionid, "Disconnect") != ErrorCodeType.NoError)
            {
                throw new FaultException("Unknown session");
            }
            prvSessions.Remove(sessionid);
        }

        public GetKnownComponentsResponse GetKnownComponents()
        {
            GetKnownComponentsResponse resp = new GetKnownComponentsResponse();
            List<ASComponentAssenblyEntry> list = new List<ASComponentAssenblyEntry>();
            String[] files = Directory.GetFiles(prvFolder, "*.dll");
            Array.Sort(files, StringComparer.Ordinal);
            foreach (String path in files)
            {
                byte[] data = File.ReadAllBytes(path);
                SystemAssemblyInspector inspector = new SystemAssemblyInspector();
                ASComponentAssenblyEntry entry = new ASComponentAssenblyEntry();
                entry.Name = Path.GetFileName(path);
                entry.Active = true;
                entry.Checksum = new Crc16().ComputeChecksumFirst(data, data.Length);
                entry.FileUID = inspector.Initialize(path, "ASCustomEventMessageType.CustAssemblyID") ? inspector.GetUID() : "";
                entry.UID = Guid.NewGuid().ToString("N");
                prvComponents[entry.UID] = path;
                list.Add(entry);
                prvLog.WriteLine("GetKnownComponents: " + entry.Name + " as " + entry.UID + ", checksum " + entry.Checksum + ", file UID " + entry.FileUID);
            }
            resp.FileList = list.ToArray();
            return resp;
        }

        public ComponentAssemblyResponse GetFirstBlockOfComponentAssembly(String uid)
        {
            ComponentAssemblyResponse resp = new ComponentAssemblyResponse();
            if (prvComponents.ContainsKey(uid ?? "") == false)
            {
                resp.Error = ErrorCodeType.GatewayEngineComponentNotFound;
                prvLog.WriteLine("GetFirstBlockOfComponentAssembly " + uid + ": " + resp.Error);
                return resp;
            }
            resp.SessionID = Guid.NewGuid().ToString("N");
            prvDownloads[resp.SessionID] = new MemoryStream(File.ReadAllBytes(prvComponents[uid]));
            prvLog.WriteLine("GetFirstBlockOfComponentAssembly " + Path.GetFileName(prvComponents[uid]) + ": download " + resp.SessionID);
            return NextBlock(resp);
        }

        public ComponentAssemblyResponse GetNextBlockOfComponentAssembly(String session)
        {
            ComponentAssemblyResponse resp = new ComponentAssemblyResponse();
            resp.SessionID = session;
            if (prvDownloads.ContainsKey(session ?? "") == false)
            {
                resp.Error = ErrorCodeType.GatewayConnectionFailed;
                prvLog.WriteLine("GetNextBlockOfComponentAssembly " + session + ": " + resp.Error);
                return resp;
            }
            return NextBlock(resp);
        }

        /// <summary>
        /// Sends the next block of the download: its 4-byte little-endian length and its bytes,
        /// AES-encrypted and written as hex.
        /// </summary>
        private ComponentAssemblyResponse NextBlock(ComponentAssemblyResponse resp)
        {
            MemoryStream data = prvDownloads[resp.SessionID];
            int offset = (int)data.Position;
            byte[] plain = new byte[4 + BLOCK_SIZE];
            int length = data.Read(plain, 4, BLOCK_SIZE);
            BitConverter.GetBytes(length).CopyTo(plain, 0);
            StringBuilder hex = new StringBuilder();
            using (Aes aes = Aes.Create())
            {
                foreach (byte b in aes.CreateEncryptor(prvEncKey, prvIVdata).TransformFinalBlock(plain, 0, 4 + length))
                {
                    hex.Append(b.ToString("X2"));
                }
            }
            resp.BlockSize = BLOCK_SIZE;
            resp.BlockData = hex.ToString();
            resp.LastBlock = data.Position >= data.Length;
            if (resp.LastBlock)
            {
                prvDownloads.Remove(resp.SessionID);
            }
            prvLog.WriteLine("Block of download " + resp.SessionID + ": bytes " + offset + " to " + (offset + length) + (resp.LastBlock ? ", last" : ""));
            return resp;
        }

        public GetPLCDataResponse GetPLCData(String sessionid)
        {
            GetPLCDataResponse resp = new GetPLCDataResponse();
            resp.Error = Check(sessionid, "GetPLCData");
            return resp;
        }

        public GetConnectionDataResponse GetConnectionData(String sessionid)
        {
            GetConnectionDataResponse resp = new GetConnectionDataResponse();
            resp.Error = Check(sessionid, "GetConnectionData");
            return resp;
        }

        public GetPendingStatusResponse GetPendingStatus(String sessionid)
        {
            GetPendingStatusResponse resp = new GetPendingStatusResponse();
            resp.Error = Check(sessionid, "GetPendingStatus");
            return resp;
        }

        private EventBusEvent[] Take(String sessionid, int maxmsgcount, String call, out ErrorCodeType error)
        {
            int count = Math.Max(0, Math.Min(maxmsgcount, prvEvents.Count));
            error = Check(sessionid, call + ", " + count + " of " + prvEvents.Count + " taken");
            if (error != ErrorCodeType.NoError)
            {
                return null;
            }
            EventBusEvent[] taken = prvEvents.GetRange(0, count).ToArray();
            prvEvents.RemoveRange(0, count);
            return taken;
        }

        public GetPendingEventMessagesResponse GetPendingEventMessages(String sessionid, int maxmsgcount)
        {
            GetPendingEventMessagesResponse resp = new GetPendingEventMessagesResponse();
            resp.Messages = Take(sessionid, maxmsgcount, "GetPendingEventMessages", out resp.Error);
            return resp;
        }

        public GetPendingEventMessagesResponseXML GetPendingEventMessagesXML(String sessionid, int maxmsgcount)
        {
            GetPendingEventMessagesResponseXML resp = new GetPendingEventMessagesResponseXML();
            EventBusEvent[] taken = Take(sessionid, maxmsgcount, "GetPendingEventMessagesXML", out resp.Error);
            if (taken != null)
            {
                resp.Messages = Array.ConvertAll(taken, e => e.Message);
            }
            return resp;
        }

        private ErrorCodeType Queue(String sessionid, String message, String componentid, String call)
        {
            ErrorCodeType error = Check(sessionid, call + " to " + componentid + ": " + message);
            if (error == ErrorCodeType.NoError)
            {
                EventBusEvent msg = new EventBusEvent();
                msg.Message = message;
                msg.ComponentID = componentid;
                prvEvents.Add(msg);
            }
            return error;
        }

        public SendEventMessageResponse SendEventMessage(String sessionid, EventBusEvent msg)
        {
            SendEventMessageResponse resp = new SendEventMessageResponse();
            resp.Error = Queue(sessionid, msg.Message, msg.ComponentID, "SendEventMessage");
            return resp;
        }

        public SendEventMessageResponse SendEventMessageXML(String sessionid, String msg, String destination)
        {
            SendEventMessageResponse resp = new SendEventMessageResponse();
            resp.Error = Queue(sessionid, msg, destination, "SendEventMessageXML");
            return resp;
        }

        public GetMachineStateMessageResponse GetMachineState(String sessionid)
        {
            GetMachineStateMessageResponse resp = new GetMachineStateMessageResponse();
            resp.Error = Check(sessionid, "GetMachineState " + prvMachineState);
            resp.MachineState = prvMachineState;
            return resp;
        }

        public SetMachineStateMessageResponse SetMachineState(String sessionid, int machinestate)
        {
            SetMachineStateMessageResponse resp = new SetMachineStateMessageResponse();
            resp.Error = Check(sessionid, "SetMachineState " + machinestate);
            if (resp.Error == ErrorCodeType.NoError)
            {
                prvMachineState = machinestate;
            }
            return resp;
        }

        public ClearEventMessagesResponse ClearEventMessages(String sessionid)
        {
            ClearEventMessagesResponse resp = new ClearEventMessagesResponse();
            resp.Error = Check(sessionid, "ClearEventMessages, " + prvEvents.Count + " dropped");
            if (resp.Error == ErrorCodeType.NoError)
            {
                prvEvents.Clear();
            }
            return resp;
        }

        public PostToLogResponse PostToLog(String sessionid, LogEntryType entrytype, String text)
        {
            PostToLogResponse resp = new PostToLogResponse();
            resp.Error = Check(sessionid, "PostToLog " + entrytype + ": " + text);
            return resp;
        }
    }
}
