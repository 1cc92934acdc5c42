// Stand-in for the event bus foundation assembly (WAIASEventBusFoundation.dll), which is not part of
// this project: only the members that the project's code calls.
using System;
using System.Collections.Generic;

namespace WAIASEventBusFoundation
{
    /// <summary>
    /// One message on the event bus, addressed to a component.
    /// </summary>
    public class EventBusEvent
    {
        public String Message = "";
        public String ComponentID = "";
    }

    public class GenericEventMessageType
    {
        public const String SystemUniqueID = "6B1C2E8A-4D37-4F0B-9A51-3E2D7C90F114";

        /// <summary>
        /// The event message types known in this process, by the unique ID of the assembly that
        /// registered them.
        /// </summary>
        public static Dictionary<String, Type> EventXRef = new Dictionary<String, Type>();
    }
}
