/*
 * Command-line options parsed by the CommandLine library; the setup server IP and port are both
 * required.
 */
using CommandLine;

namespace TallaRen.Cynovex.MilestonePlayerExecutor
{
    internal sealed class Options
    {
        [Option("ip", Required = true, HelpText = "Setup server IP")]
        public string IP { get; set; }

        [Option("port", Required = true, HelpText = "Setup server port")]
        public ushort Port { get; set; }
    }
}
