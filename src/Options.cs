using CommandLine;

namespace TallaRen.Cynovex.MilestonePlayerExecutor
{
    internal sealed class Options
    {
        [Option("ip", HelpText = "Setup server IP")]
        public string IP { get; set; }

        [Option("port", HelpText = "Setup server port")]
        public ushort Port { get; set; }
    }
}
