// Stand-in for the gateway's contract assembly (WAIASGatewayContracts.dll), which is not part of this
// project: the service contract and the data that GatewayAccess and the stand-in gateway exchange.
using System;
using System.ServiceModel;
using WAIASEventBusFoundation;

namespace WAIASGatewayContracts
{
    [ServiceContract]
    public interface IWAIInLineGateway
    {
        [OperationContract]
        ConnectionResponse Connect(String name);

        [OperationContract]
        ConnectionResponse ConnectEx(String name, int timeout);

        [OperationContract]
        ConnectionResponse Reconnect(String sessionid);

        [OperationContract]
        void KeepAlive(String sessionid);

        [OperationContract]
        void Disconnect(String sessionid);

        [OperationContract]
        GetKnownComponentsResponse GetKnownComponents();

        [OperationContract]
        ComponentAssemblyResponse GetFirstBlockOfComponentAssembly(String uid);

        [OperationContract]
        ComponentAssemblyResponse GetNextBlockOfComponentAssembly(String session);

        [OperationContract]
        GetPLCDataResponse GetPLCData(String sessionid);

        [OperationContract]
        GetConnectionDataResponse GetConnectionData(String sessionid);

        [OperationContract]
        GetPendingStatusResponse GetPendingStatus(String sessionid);

        [OperationContract]
        GetPendingEventMessagesResponse GetPendingEventMessages(String sessionid, int maxmsgcount);

        [OperationContract]
        GetPendingEventMessagesResponseXML GetPendingEventMessagesXML(String sessionid, int maxmsgcount);

        [OperationContract]
        SendEventMessageResponse SendEventMessage(String sessionid, EventBusEvent msg);

        [OperationContract]
        SendEventMessageResponse SendEventMessageXML(String sessionid, String msg, String destination);

        [OperationContract]
        GetMachineStateMessageResponse GetMachineState(String sessionid);

        [OperationContract]
        SetMachineStateMessageResponse SetMachineState(String sessionid, int machinestate);

        [OperationContract]
        ClearEventMessagesResponse ClearEventMessages(String sessionid);

        [OperationContract]
        PostToLogResponse PostToLog(String sessionid, LogEntryType entrytype, String text);
    }

    public enum ErrorCodeType
    {
        NoError,
        GeneralFailure,
        GatewayCommunicationFailed,
        GatewayConnectionFailed,
        GatewayServiceRequestFailed,
        GatewayEngineInitializingFailed,
        GatewayEngineParameterValueRequired,
        GatewayEngineShadowingFailed,
        GatewayEngineInvalidComponentData,
        GatewayEngineComponentNotFound,
        GatewayEngineComponentInactive,
        GatewayEngineFileSystemError,
        GatewayEngineUnableToWriteFile,
        GatewayEngineCryptoError,
        GatewayEngineChecksumError
    }

    public enum LogEntryType
    {
        Information,
        Warning,
        Error
    }

    public class ConnectionResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
        public String SessionID = "";
        public int Timeout = 0;
    }

    public class ASComponentAssenblyEntry
    {
        public String Name = "";
        public bool Active = false;
        public int Checksum = 0;
        public String FileUID = "";
        public String UID = "";
    }

    public class GetKnownComponentsResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
        public ASComponentAssenblyEntry[] FileList = null;
    }

    /// <summary>
    /// One block of a component download: BlockData is the encrypted block written as hex.
    /// </summary>
    public class ComponentAssemblyResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
        public int BlockSize = 0;
        public String BlockData = "";
        public String SessionID = "";
        public bool LastBlock = false;
    }

    public class GetPLCDataResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }

    public class GetConnectionDataResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }

    public class GetPendingStatusResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }

    public class GetPendingEventMessagesResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
        public EventBusEvent[] Messages = null;
    }

    public class GetPendingEventMessagesResponseXML
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
        public String[] Messages = null;
    }

    public class SendEventMessageResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }

    public class GetMachineStateMessageResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
        public int MachineState = 0;
    }

    public class SetMachineStateMessageResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }

    public class ClearEventMessagesResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }

    public class PostToLogResponse
    {
        public ErrorCodeType Error = ErrorCodeType.NoError;
    }
}
