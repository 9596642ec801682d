/*
 * Adds an Android logcat sink to a Serilog configuration with its own level switch, starting at
 * Warning, so the sink's minimum level can be changed later through LogSwitch.
 */
using System;
using Galnovik.Services;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Xamarin.Forms;

namespace velreza.Droid
{
    public class PlatformLogger : IPlatformLogger
    {
        public void AddSink(ref LoggerConfiguration config)
        {
            LogSwitch = new LoggingLevelSwitch(LogEventLevel.Warning);
            config.WriteTo.Logger(
                lc => lc.WriteTo.AndroidLog(outputTemplate: "[{Level}] {Message:l}{NewLine:l}{Exception:l}")
                    .MinimumLevel.ControlledBy(LogSwitch)
                );
        }

        public LoggingLevelSwitch LogSwitch { get; set; }
    }
}
