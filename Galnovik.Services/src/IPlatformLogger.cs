/*
 * Lets a platform add a Serilog sink and expose a level switch.
 */
using Serilog;
using Serilog.Core;

namespace Galnovik.Services
{
    public interface IPlatformLogger
    {
        void AddSink(ref LoggerConfiguration config);
        LoggingLevelSwitch LogSwitch { get; set; }
    }
}
