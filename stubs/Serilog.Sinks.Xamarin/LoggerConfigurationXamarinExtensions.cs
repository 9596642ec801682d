// Stand-in for Serilog.Sinks.Xamarin (not served here): WriteTo.AndroidLog writes each event, rendered
// with the output template, to the console (the phone's log here).
using System;
using System.IO;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog
{
    public static class LoggerConfigurationXamarinExtensions
    {
        const string DefaultOutputTemplate = "[{Level}] {Message:lj}{NewLine}{Exception}";

        public static LoggerConfiguration AndroidLog(this LoggerSinkConfiguration sinkConfiguration,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
            string outputTemplate = DefaultOutputTemplate,
            IFormatProvider formatProvider = null)
        {
            return sinkConfiguration.Sink(new ConsoleLogSink(new MessageTemplateTextFormatter(outputTemplate, formatProvider)), restrictedToMinimumLevel);
        }

        sealed class ConsoleLogSink : ILogEventSink
        {
            readonly ITextFormatter formatter;

            public ConsoleLogSink(ITextFormatter formatter)
            {
                this.formatter = formatter;
            }

            public void Emit(LogEvent logEvent)
            {
                var text = new StringWriter();
                formatter.Format(logEvent, text);
                // One console line (or block) per event, as one entry in the phone's log.
                Console.WriteLine(text.ToString().TrimEnd('\r', '\n'));
            }
        }
    }
}
