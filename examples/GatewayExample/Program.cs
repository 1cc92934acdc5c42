/*
 * Connects to a gateway with the synchronised connect, prints the event type cross-reference that
 * the connect leaves behind, then sends each gateway request once and disconnects, printing only
 * each reply's error code. The exit code is 1 when Connect fails and 0 otherwise, whatever the
 * later requests returned.
 */
using System;
using RenriRio;
using WAIASEventBusFoundation;
using WAIASGatewayContracts;

namespace GatewayExample
{
    /// <summary>
    /// GatewayExample.exe address name: connects with the custom event assembly synchronised, calls
    /// each gateway request once and disconnects. Start it from its own output folder.
    /// </summary>
    public class Program
    {
        public static int Main(String[] args)
        {
            String sessionid = "";
            GatewayAccess gateway = new GatewayAccess();
            // Connect takes the name first and the address second, the reverse of the command
            // line. The final true asks for the synchronised connect, which in the tests downloads
            // the custom event assembly and registers its type in EventXRef.
            ErrorCodeType rc = gateway.Connect(args[1], args[0], ref sessionid, true);
            Console.WriteLine("Connect: " + rc + ", session " + sessionid);
            if (rc != ErrorCodeType.NoError)
            {
                return 1;
            }
            foreach (String key in GenericEventMessageType.EventXRef.Keys)
            {
                Console.WriteLine("EventXRef: " + key + " = " + GenericEventMessageType.EventXRef[key].AssemblyQualifiedName);
            }
            EventBusEvent msg = new EventBusEvent();
            msg.Message = "Hello from " + args[1];
            msg.ComponentID = args[1];
            Console.WriteLine("GetPLCData: " + gateway.GetPLCData().Error);
            Console.WriteLine("GetConnectionData: " + gateway.GetConnectionData().Error);
            Console.WriteLine("GetPendingStatus: " + gateway.GetPendingStatus().Error);
            Console.WriteLine("GetMachineState: " + gateway.GetMachineState().Error);
            Console.WriteLine("SetMachineState: " + gateway.SetMachineState(1).Error);
            // GatewayService queues messages first in, first out. Against it, the next two takes
            // of one message each return these two messages in order, so ClearEventMessages has
            // nothing left to drop.
            Console.WriteLine("SendEventMessage: " + gateway.SendEventMessage(msg).Error);
            Console.WriteLine("SendEventMessageXML: " + gateway.SendEventMessageXML("<Event>Hello</Event>", args[1]).Error);
            Console.WriteLine("GetPendingEventMessages: " + gateway.GetPendingEventMessages(1).Error);
            Console.WriteLine("GetPendingEventMessagesXML: " + gateway.GetPendingEventMessagesXML(1).Error);
            Console.WriteLine("ClearEventMessages: " + gateway.ClearEventMessages().Error);
            Console.WriteLine("PostToGatewayLog: " + gateway.PostToGatewayLog(LogEntryType.Information, "Example run by " + args[1]).Error);
            gateway.Disconnect();
            Console.WriteLine("Disconnected: " + (gateway.IsConnected == false));
            // Reached whatever errors the requests above reported.
            return 0;
        }
    }
}
