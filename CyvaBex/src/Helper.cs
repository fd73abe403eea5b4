using System;
using System.Reflection;
using log4net;

namespace CyvaBex
{
    class Helper
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string SystemType2TypeName(Type type)
        {
            // Matching uses the simple name only, so namespaces are ignored and nullable or
            // generic types such as Nullable`1 reach the default case.
            switch (type.Name)
            {
                case "String":
                    return "String";
                case "Int16":
                case "Int32":
                    return "Long";
                case "UInt32":
                case "DptColourRGB":
                    return "DWord";
                case "UInt16":
                    return "Word";
                case "Single":
                case "Float":
                case "Double":
                    return "Float";
                case "Boolean":
                    return "Boolean";
                case "SByte":
                case "Byte":
                case "DptControl":
                case "DptControlDimmingBlinds":
                case "DptSceneControl":
                case "DptSceneInfo":
                    return "Byte";
                case "DateTime":
                case "DptDateTime":
                    return "DateTime";
                case "DptTimeOfDay":
                    return "TimeOfDay";
                // Unknown types are logged, then rejected with InvalidCastException; no fallback
                // name is ever returned.
                default:
                    Log.ErrorFormat("{0} is not assignable to a known type", type.Name);
                    throw new InvalidCastException(string.Format("Cannot convert type {0}", type));
            }
        }

        public static bool IsRunningOnLinux()
        {
            PlatformID p = Environment.OSVersion.Platform;
            // MacOSX also returns true, despite the method name.
            return (p == PlatformID.Unix) || (p == PlatformID.MacOSX) || ((int)p == 128);
        }
    }
}
