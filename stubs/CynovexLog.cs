// Stand-in for the maker's shared logging library, which is not to be had here: only the members this
// program calls, handing on to Serilog and its console sink.
using Serilog;
using System;

namespace TallaRen.Cynovex.CynovexSharedStandard.Log
{
    public static class CynovexLog
    {
        /// <summary>Without a configuration the log goes to the console, Debug shown.</summary>
        public static void Init(LoggerConfiguration configuration) =>
            Serilog.Log.Logger = (configuration ?? new LoggerConfiguration().MinimumLevel.Debug().WriteTo.Console()).CreateLogger();

        public static CynovexLogger ForContext(Type type) => new(type);
    }

    public sealed class CynovexLogger
    {
        private readonly Type type;

        public CynovexLogger(Type type) => this.type = type;

        // Asked for at each call: loggers are made in static fields, before Init.
        private ILogger Logger => Serilog.Log.ForContext(type);

        public void Debug(string template, params object[] values) => Logger.Debug(template, values);

        public void Information(string template, params object[] values) => Logger.Information(template, values);

        public void Error(Exception exception, string template, params object[] values) => Logger.Error(exception, template, values);
    }
}
