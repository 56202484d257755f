using TallaRen.Cynovex.CynovexSharedStandard.Log;
using Grpc.Core;
using Grpc.Core.Interceptors;
using System;
using System.Threading.Tasks;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Service
{
    /// <summary>
    /// Logs a failed call and hands its reason on to the caller, who would otherwise get no more than
    /// "Exception was thrown by handler."
    /// </summary>
    internal sealed class ErrorInterceptor : Interceptor
    {
        private readonly CynovexLogger logger = CynovexLog.ForContext(typeof(ErrorInterceptor));

        public override async Task<TResponse> UnaryServerHandler<TRequest, TResponse>(TRequest request,
            ServerCallContext context, UnaryServerMethod<TRequest, TResponse> continuation)
        {
            try
            {
                return await continuation(request, context);
            }
            catch (Exception e) when (e is not RpcException)
            {
                logger.Error(e, "{Method} failed", context.Method);
                throw new RpcException(new Status(StatusCode.Unknown, e.Message));
            }
        }
    }
}
