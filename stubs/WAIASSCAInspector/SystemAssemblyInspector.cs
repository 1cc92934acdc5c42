// Stand-in for the inspector assembly (WAIASSCAInspector.dll) that AssemblyShadowHandler loads by path
// into a domain of its own. This must stay the only type that the assembly declares.
using System;
using System.IO;
using System.Reflection;

namespace WAIASSCAInspector
{
    public class SystemAssemblyInspector : MarshalByRefObject
    {
        private String prvUID = "";

        /// <summary>
        /// Loads the assembly at path and reads the field named "TypeName.FieldName"; false when either
        /// cannot be read.
        /// </summary>
        public bool Initialize(String path, String fieldname)
        {
            int dot = fieldname.LastIndexOf('.');
            try
            {
                // Loaded from the bytes, so the value is the one that this file holds and the file stays
                // unlocked.
                Assembly assm = Assembly.Load(File.ReadAllBytes(path));
                foreach (Type type in assm.GetTypes())
                {
                    if (type.Name == fieldname.Substring(0, dot))
                    {
                        FieldInfo field = type.GetField(fieldname.Substring(dot + 1));
                        prvUID = Convert.ToString(field.GetValue(null));
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        public String GetUID()
        {
            return prvUID;
        }
    }
}
