/*
 * Reads an ID string from two named assemblies, once from a local folder and once from a shadow
 * folder, by loading an inspector assembly into a temporary application domain and calling it
 * through reflection. The constructor checks the local and inspector folders and creates the
 * shadow folder, throwing if any of these fails. CheckComponents clears the shared result list,
 * then calls LoadASAssembly four times and keeps each non-null entry. GetResults hands that list
 * out as an array. Each lookup unloads its temporary domain before it returns, whether it succeeds
 * or fails.
 */
using System;
using System.IO;
using System.Reflection;

namespace GatewayClientUtilities
{
    public class AssemblyShadowHandler
    {
        private String prvLocalPath = "";
        private String prvShadowPath = "";
        private String prvInspectorPath = "";
        private String prvErrorDescription = "";
        /// <summary>
        /// Cleared and refilled by each CheckComponents call and read by GetResults, so results
        /// reflect only the latest check.
        /// </summary>
        private ShadowedComponentCollection prvObjectList = new ShadowedComponentCollection();

        /// <summary>
        /// A null, blank or non-existent local path all throw the same message. The shadow folder
        /// is created if absent. The inspector folder must contain WAIASSCAInspector.dll.
        /// </summary>
        public AssemblyShadowHandler(String inspectorpath, String localpath, String shadowpath)
        {
            prvLocalPath = localpath;
            if (prvLocalPath == null)
            {
                throw new Exception("Local assembly path is required");
            }
            prvLocalPath = prvLocalPath.Trim();
            if (prvLocalPath == "")
            {
                throw new Exception("Local assembly path is required");
            }
            if (Directory.Exists(prvLocalPath) == false)
            {
                throw new Exception("Local assembly path is required");
            }
            // The shadow path is neither trimmed nor null-checked here; any CreateDirectory
            // failure, including a null path, is rethrown as the generic message below.
            prvShadowPath = shadowpath;
            try
            {
                Directory.CreateDirectory(prvShadowPath);
            }
            catch
            {
                throw new Exception("Unable to create shadow assembly path");
            }
            if (inspectorpath == null)
            {
                throw new Exception("Inspector path is required");
            }
            prvInspectorPath = inspectorpath.Trim();
            if (prvInspectorPath == "")
            {
                throw new Exception("Inspector path is required");
            }
            if (System.IO.File.Exists(Path.Combine(prvInspectorPath, "WAIASSCAInspector.dll")) == false)
            {
                throw new Exception("WAIASSCAInspector.dll is missing.");
            }
        }

        public String ErrorDescription
        {
            get { return prvErrorDescription; }
        }

        public String ShadowPath
        {
            get { return prvShadowPath; }
        }

        /// <summary>
        /// Returns null rather than an empty array when nothing was loaded, so callers must test
        /// for null.
        /// </summary>
        public ShadowedComponentEntry[] GetResults()
        {
            if (prvObjectList == null) { return null; }
            if (prvObjectList.Count < 1) { return null; }
            return prvObjectList.ToArray();
        }

        /// <summary>
        /// Entries are added in a fixed order: local then shadow for the first assembly, then local
        /// then shadow for the second, giving zero to four entries. The method returns true however
        /// many were found.
        /// </summary>
        public bool CheckComponents()
        {
            ShadowedComponentEntry tmpentry = null;
            prvObjectList.Clear();
            tmpentry = LoadASAssembly("WAIASEventBusFoundation.dll", "GenericEventMessageType.SystemUniqueID", true);
            if (tmpentry != null)
            {
                prvObjectList.Add(tmpentry);
            }
            tmpentry = LoadASAssembly("WAIASEventBusFoundation.dll", "GenericEventMessageType.SystemUniqueID", false);
            if (tmpentry != null)
            {
                prvObjectList.Add(tmpentry);
            }
            tmpentry = LoadASAssembly("WAIASCustomEventFoundation.dll", "ASCustomEventMessageType.CustAssemblyID", true);
            if (tmpentry != null)
            {
                prvObjectList.Add(tmpentry);
            }
            tmpentry = LoadASAssembly("WAIASCustomEventFoundation.dll", "ASCustomEventMessageType.CustAssemblyID", false);
            if (tmpentry != null)
            {
                prvObjectList.Add(tmpentry);
            }
            return true;
        }

        /// <summary>
        /// Returns null on any failure: domain creation, inspector creation, finding the inspector
        /// type, Initialize throwing or returning false, or GetUID throwing or returning an empty
        /// string.
        /// </summary>
        private ShadowedComponentEntry LoadASAssembly(String name, String fieldname, bool local)
        {
            ShadowedComponentEntry rvalue = null;
            MethodInfo cinit = null;
            MethodInfo cguid = null;
            bool flg = false;
            object omodule = null;
            String path = "";
            Assembly[] res = null;
            int i = 0;
            Type itype = null;
            String str = "";
            String doname = "";
            AppDomainSetup asetup = AppDomain.CurrentDomain.SetupInformation;
            AppDomain sdomain = null;
            System.Security.Policy.Evidence asevidence = new System.Security.Policy.Evidence(AppDomain.CurrentDomain.Evidence);
            System.Security.PermissionSet aspermission = new System.Security.PermissionSet(System.Security.Permissions.PermissionState.Unrestricted);
            doname = AppDomain.CurrentDomain.FriendlyName;
            // For example, a current domain named "app.exe" gives a child domain named
            // "check_app.exe".
            doname = "check_" + doname;
            // Points the child domain's probing path at the inspector folder so it can resolve the
            // inspector assembly.
            asetup.PrivateBinPath = prvInspectorPath;
            try
            {
                sdomain = AppDomain.CreateDomain(doname, asevidence, asetup, aspermission, null);
            }
            catch
            {
                return null;
            }
            // The trimmed name is joined to one folder, so " X.dll " becomes X.dll under the local
            // folder when local is true, or under the shadow folder otherwise.
            if (local)
            {
                path = Path.Combine(prvLocalPath, name.Trim());
            }
            else
            {
                path = Path.Combine(prvShadowPath, name.Trim());
            }
            try
            {
                omodule = sdomain.CreateInstanceFromAndUnwrap(Path.Combine(prvInspectorPath, "WAIASSCAInspector.dll")
                    , "WAIASSCAInspector.SystemAssemblyInspector");
            }
            catch
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            if (omodule == null)
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            try
            {
                res = sdomain.GetAssemblies();
            }
            catch (Exception)
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            // Takes the first loaded assembly whose name contains WAIASSCAINSPECTOR in any letter
            // case, and uses its first type to look up Initialize and GetUID. If no assembly
            // matches, itype stays null.
            i = 0;
            for (; i < res.Length; i++)
            {
                if (res[i].GetName().ToString().ToUpper().IndexOf("WAIASSCAINSPECTOR") > -1)
                {
                    try
                    {
                        itype = res[i].GetTypes()[0];
                    }
                    catch
                    {
                        AppDomain.Unload(sdomain);
                        return null;
                    }
                    break;
                }
            }
            if (itype == null)
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            try
            {
                cinit = itype.GetMethod("Initialize");
                // Initialize receives the target assembly path and the field name, and must return
                // true before GetUID is called.
                flg = (bool)cinit.Invoke(omodule, new object[2] { path, fieldname });
            }
            catch
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            if (flg == false)
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            try
            {
                cguid = itype.GetMethod("GetUID");
                str = (String)cguid.Invoke(omodule, null);
            }
            catch
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            if (str == "")
            {
                AppDomain.Unload(sdomain);
                return null;
            }
            // The domain is unloaded before the entry is built, so the returned entry holds only
            // plain strings and a flag.
            AppDomain.Unload(sdomain);
            rvalue = new ShadowedComponentEntry();
            rvalue.ItemPath = path;
            rvalue.Local = local;
            rvalue.Name = name.Trim();
            rvalue.UID = str;
            return rvalue;
        }

    }
}
