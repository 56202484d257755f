/*
 * Hosts a gRPC server for the player executor. It sets up logging and reads the IP and port from
 * the command line. It then binds the service behind an error interceptor on an insecure port and
 * blocks the main thread until the service's cancellation token fires after a TerminateService
 * call.
 */
using TallaRen.Cynovex.MilestonePlayerExecutor.Service;
using TallaRen.Cynovex.CynovexSharedStandard.Log;
using CommandLine;
using Grpc.Core;
using Grpc.Core.Interceptors;
using MilestonePlayerExecutor;
using System;

namespace TallaRen.Cynovex.MilestonePlayerExecutor
{
    internal static class Program
    {
        private static readonly CynovexLogger CynovexLogger = CynovexLog.ForContext(typeof(Program));

        private static void Main()
        {
            // Logging is set up first so that option parsing and server startup failures can be
            // logged.
            CynovexLog.Init(null);

            var opts = ParseOptions<Options>();

            try
            {
                var milestonePlayerGrpcService = new MilestonePlayerGrpcService();

                Server server = new Server
                {
                    Services = {
                        MilestonePlayerExecutorService.BindService(milestonePlayerGrpcService)
                            .Intercept(new ErrorInterceptor())
                    },
                    Ports = {
                        new ServerPort(opts.IP, opts.Port, ServerCredentials.Insecure)
                    }
                };

                server.Start();

                CynovexLogger.Information("Start service with settings: IP={Ip} Port={Port}", opts.IP, opts.Port);

                // This blocks until TerminateService cancels the service's token. Without the
                // wait, Main would return right after Start and the process would end.
                milestonePlayerGrpcService.CancellationToken.WaitHandle.WaitOne();

                CynovexLogger.Information("End service with settings: IP={Ip} Port={Port}", opts.IP, opts.Port);

            }
            catch (Exception e)
            {
                CynovexLogger.Error(e, "MilestonePlayerExecutor main failed");
                // The exception is rethrown after logging, so the process still ends with it
                // unhandled, and the finally block still writes its debug line.
                throw;
            }
            finally
            {
                CynovexLogger.Debug("--- end main");
            }
        }

        private static T ParseOptions<T>() where T : new()
        {
            T options = new();
            // A failed parse ends the process here, with exit code 0 for help or version requests
            // and 1 for real errors. A successful parse replaces the default instance created
            // above.
            Parser.Default.ParseArguments<T>(Environment.GetCommandLineArgs()).WithParsed(opt => options = opt)
                .WithNotParsed(errors => Environment.Exit(errors.IsHelp() || errors.IsVersion() ? 0 : 1));
            return options;
        }
    }
}
