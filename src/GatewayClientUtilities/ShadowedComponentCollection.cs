/*
 * Per-assembly lookup results and the list type that collects them.
 */
using System;

namespace GatewayClientUtilities
{
    public class ShadowedComponentEntry
    {
        /// <summary>
        /// True when ItemPath is under the local folder, false for the shadow folder.
        /// </summary>
        public bool Local = false;
        public String ItemPath = "";
        public String Name = "";
        public String UID = "";
    }


    public class ShadowedComponentCollection : System.Collections.Generic.List<ShadowedComponentEntry>
    {
    }
}
