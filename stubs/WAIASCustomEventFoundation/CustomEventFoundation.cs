// Stand-in for a site's custom event assembly (WAIASCustomEventFoundation.dll): the component that the
// gateway serves for download. Only the members that the project's code reads.
using System;
using System.Collections.Generic;
using WAIASEventBusFoundation;

namespace WAIASCustomEventFoundation
{
    public class ASCustomEventMessageType
    {
        public const String CustAssemblyID = "0F4E7A21-93C6-4B58-8D2A-C51B60E9D7A3";

        /// <summary>
        /// Registers this assembly's event message type in the cross-reference.
        /// </summary>
        public static void Initialize(Dictionary<String, Type> xref)
        {
            xref[CustAssemblyID] = typeof(ASCustomEventMessageType);
        }
    }
}
