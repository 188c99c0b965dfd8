// Stand-in for the host application's Ixlevik / Ixia framework libraries: the logging
// facade, the serialization marker attribute and the framework namespaces that the
// traffic middleware names in its using lines.
using System;

namespace Ixlevik.RpFramework { }
namespace Ixlevik.RpFramework.Metaschema { }
namespace Ixlevik.RpFramework.Customization { }
namespace Ixia.RpFramework.SerialLib { }
namespace Ixia.RpFramework.Metaschema.Deprecated { }

namespace Ixlevik.Attribute
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class IxSerializableAttribute : System.Attribute { }
}

namespace Ixlevik.RpFramework.Logging
{
    /// <summary>Writes the log to the console's error stream.</summary>
    public static class Log
    {
        public static void Info(string format, params object[] args)
        {
            Console.Error.WriteLine("INFO: " + format, args);
        }

        public static void Warning(string format, params object[] args)
        {
            Console.Error.WriteLine("WARNING: " + format, args);
        }

        public static void Error(Exception exception)
        {
            Console.Error.WriteLine("ERROR: " + exception);
        }
    }
}
