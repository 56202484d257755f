/*
 * Exposes the player SDK wrapper over gRPC. Every RPC logs its entry, runs its SDK call on a
 * thread-pool task started with the service-wide cancellation token, logs its end and maps the
 * result into a protobuf message. Protobuf Timestamps are converted to and from UTC DateTime
 * values along the way. Most calls share the one mileStone instance, while a few are called on the
 * MileStone type itself. TerminateService disposes the instance and cancels the token, which
 * releases the thread waiting in Program.Main and makes later calls complete as cancelled. An
 * exception thrown inside a task faults it, so that call fails.
 */
using TallaRen.Cynovex.MilestonePlayerExecutor.Sdk;
using TallaRen.Cynovex.CynovexSharedStandard.Log;
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using MilestonePlayerExecutor;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Timestamp = Google.Protobuf.WellKnownTypes.Timestamp;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Service
{
    /// <summary>
    /// One instance serves the whole process lifetime, and Dispose is reached through
    /// TerminateService.
    /// </summary>
    internal sealed class MilestonePlayerGrpcService
        : MilestonePlayerExecutorService.MilestonePlayerExecutorServiceBase, IDisposable
    {
        /// <summary>
        /// Only TerminateService cancels this source. Its token both gates new work and signals
        /// Main to stop.
        /// </summary>
        private readonly CancellationTokenSource ctSource = new();
        private readonly CynovexLogger logger = CynovexLog.ForContext(typeof(MilestonePlayerGrpcService));
        /// <summary>
        /// All concurrent calls share this instance, each running on its own thread-pool thread.
        /// </summary>
        private readonly MileStone mileStone = new();
        /// <summary>
        /// Program.Main waits on this token's wait handle to know when to shut down.
        /// </summary>
        internal CancellationToken CancellationToken => ctSource.Token;

        /// <summary>
        /// Any failure is logged and swallowed, so that TerminateService goes on to cancel the
        /// token even when disposal throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                logger.Debug("{Method}", nameof(Dispose));
                mileStone.Dispose();
            }
            catch (Exception e)
            {
                logger.Error(e, "{Method} failed", nameof(Dispose));
            }
        }

        public override Task<EmptyResponse> TerminateService(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(TerminateService));
            // Dispose runs before Cancel. The task was started before the token was cancelled, so
            // its own body still completes. Afterwards, every Task.Run below receives an
            // already-cancelled token and completes as cancelled without running its body.
            return Task.Run(() =>
            {
                Dispose();
                ctSource.Cancel();
                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> EmptyConnect(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(EmptyConnect));
            // No SDK work is done here, so the call only shows that the server is reachable and
            // not yet terminated.
            return Task.Run(() => new EmptyResponse(), CancellationToken);
        }

        public override Task<EmptyResponse> Initialize(InitializeRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(Initialize));

            return Task.Run(() =>
            {
                // new Uri throws UriFormatException for an empty or relative string, which fails
                // the call before the SDK receives the credentials.
                mileStone.Initialize(new Uri(request.Uri), request.Login, request.Password, request.AuthType);

                logger.Debug("{Method} end", nameof(Initialize));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> Connect(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(Connect));

            return Task.Run(() =>
            {
                mileStone.Connect();

                logger.Debug("{Method} end", nameof(Connect));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<SettingsItemRequest> GetCameraItemsWithStatus(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(GetCameraItemsWithStatus));

            return Task.Run(() =>
            {
                // The wrapper's result is used as returned, and the response message type is
                // shared with the other list calls.
                var items = mileStone.GetCameraItemsWithStatus();

                logger.Debug("{Method} end", nameof(GetCameraItemsWithStatus));

                // The collection initializer adds the whole sequence to the repeated field, so an
                // empty result gives an empty list.
                return new SettingsItemRequest { Items = { items } };

            }, CancellationToken);
        }

        public override Task<SettingsItemRequest> GetRecordingServers(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(GetRecordingServers));

            return Task.Run(() =>
            {
                var recordingServers = mileStone.GetRecordingServers();

                logger.Debug("{Method} end", nameof(GetRecordingServers));

                return new SettingsItemRequest { Items = { recordingServers } };

            }, CancellationToken);
        }

        public override Task<GetServerInfoResponse> GetServerInfo(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(GetServerInfo));

            return Task.Run(() =>
            {
                (string productLicense, string productVersion) = MileStone.GetServerInfo();

                logger.Debug("{Method} end", nameof(GetServerInfo));

                return new GetServerInfoResponse { ProductLicense = productLicense, ProductVersion = productVersion };

            }, CancellationToken);
        }

        public override Task<EmptyResponse> LoadElements(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(LoadElements));

            return Task.Run(() =>
            {
                mileStone.LoadElements();

                logger.Debug("{Method} end", nameof(LoadElements));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<BoolResponse> IsEventServerConnect(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(IsEventServerConnect));

            return Task.Run(() =>
            {
                // The returned flag is copied unchanged into the response.
                var connect = mileStone.IsEventServerConnect();

                logger.Debug("{Method} end", nameof(IsEventServerConnect));

                return new BoolResponse { Bool = connect };
            }, CancellationToken);
        }

        public override Task<EmptyResponse> StartRecord(CameraIdReqest request, ServerCallContext context)
        {
            logger.Debug("{Method}: CameraId={CameraId}", nameof(StartRecord), request.CameraId);

            return Task.Run(() =>
            {
                // The camera id is passed as received.
                MileStone.StartRecord(request.CameraId);

                logger.Debug("{Method} end", nameof(StartRecord));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> StopRecord(CameraIdReqest request, ServerCallContext context)
        {
            logger.Debug("{Method}: CameraId={CameraId}", nameof(StopRecord), request.CameraId);

            return Task.Run(() =>
            {
                MileStone.StopRecord(request.CameraId);

                logger.Debug("{Method} end", nameof(StopRecord));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> SendDataToServer(SendDataToServerRequest request,
            ServerCallContext context)
        {
            // The whole request is logged, including the event name, type, message and camera id.
            logger.Debug("{Method}: Request={Request}", nameof(SendDataToServer), request);

            return Task.Run(() =>
            {
                MileStone.SendDataToServer(request.EventName, request.EventType, request.EventMessage,
                    request.CameraId);

                logger.Debug("{Method} end", nameof(SendDataToServer));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> SendAlarmToServer(SendAlarmToServerRequest request,
            ServerCallContext context)
        {
            logger.Debug("{Method}: Request={Request}", nameof(SendAlarmToServer), request);

            return Task.Run(() =>
            {
                // The unchecked ushort cast wraps values outside 0 to 65535, so 65536, for
                // example, becomes 0.
                MileStone.SendAlarmToServer(request.AlarmName, request.AlarmType, request.AlarmMessage,
                    (ushort)request.State, request.StateName, request.Description, request.CameraId);

                logger.Debug("{Method} end", nameof(SendAlarmToServer));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<SettingsItemRequest> LoadAlarms(DateRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(LoadAlarms));

            return Task.Run(() =>
            {
                // ToDateTime yields a DateTime of UTC kind, so the lookup date is always given in
                // UTC.
                var alarms = mileStone.LoadAlarms(request.DateTime.ToDateTime());

                logger.Debug("{Method} end", nameof(LoadAlarms));

                return new SettingsItemRequest { Items = { alarms } };
            }, CancellationToken);
        }

        public override Task<SettingsItemRequest> LoadEvents(DateRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(LoadEvents));

            return Task.Run(() =>
            {
                // Events use the same UTC date handling as LoadAlarms.
                var events = mileStone.LoadEvents(request.DateTime.ToDateTime());

                logger.Debug("{Method} end", nameof(LoadEvents));

                return new SettingsItemRequest { Items = { events } };
            }, CancellationToken);
        }

        public override Task<GetArchiveIntervalsResponse> GetArchiveIntervals(GetArchiveIntervalsRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(GetArchiveIntervals));

            return Task.Run(() =>
            {
                // Both bounds arrive as UTC and are passed on as given, with no ordering check in
                // this method.
                var beginTimeUtc = request.FromTime.ToDateTime();
                var endTimeUtc = request.ToTime.ToDateTime();

                var result = MileStone.GetArchiveIntervals(request.CameraId, beginTimeUtc, endTimeUtc);

                logger.Debug("{Method} end", nameof(GetArchiveIntervals));

                return new GetArchiveIntervalsResponse
                {
                    ArchiveIntervals =
                    {
                        result.Select(item => new ArchiveInterval
                        {
                            BeginUtc = Timestamp.FromDateTime(new DateTime(item.BeginUTC.Ticks, DateTimeKind.Utc)),
                            EndUtc = Timestamp.FromDateTime(new DateTime(item.EndUTC.Ticks, DateTimeKind.Utc))
                        })
                    }
                };

            }, CancellationToken);
        }

        public override Task<EmptyResponse> PtzMove(PtzMoveRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(PtzMove));

            return Task.Run(() =>
            {
                // The unchecked short casts wrap values outside -32768 to 32767, so 40000, for
                // example, becomes -25536.
                mileStone.PtzMove(request.CameraId, (short)request.Pan, (short)request.Tilt, (short)request.Zoom);

                logger.Debug("{Method} end", nameof(PtzMove));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<CreateVideoControlResponse> CreateVideoControl(CreateVideoControlRequest request,
            ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(CreateVideoControl));

            return Task.Run(() =>
            {
                (IntPtr controlHandle, IntPtr windowHandle) = mileStone.CreateVideoControl(new Uri(request.Uri), request.Login, request.Password, request.AuthType);

                logger.Debug("{Method} end", nameof(CreateVideoControl));

                // Handles are sent as decimal strings, so 0x1A2B becomes "6699". ToInt32 throws
                // OverflowException when a handle value does not fit in 32 bits, which fails the
                // call.
                return new CreateVideoControlResponse
                {
                    ConrolHandle = controlHandle.ToInt32().ToString(),
                    WindowHandle = windowHandle.ToInt32().ToString()
                };

            }, CancellationToken);
        }

        public override Task<EmptyResponse> SetVideoControlSource(SetVideoControlSourceRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(SetVideoControlSource));

            return Task.Run(() =>
            {
                // The LiveVideo flag from the request is passed through together with the camera
                // id.
                mileStone.SetVideoControlSource(request.CameraId, request.LiveVideo);

                logger.Debug("{Method} end", nameof(SetVideoControlSource));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> ArchivePause(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(ArchivePause));

            return Task.Run(() =>
            {
                mileStone.ArchivePause();

                logger.Debug("{Method} end", nameof(ArchivePause));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> ArchivePlay(SetSpeedRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(ArchivePlay));

            return Task.Run(() =>
            {
                // The requested speed is passed through unchanged.
                mileStone.ArchivePlay(request.Speed);

                logger.Debug("{Method} end", nameof(ArchivePlay));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> ArchiveGoTo(DateRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(ArchiveGoTo));

            return Task.Run(() =>
            {
                // The target time reaches the wrapper as a UTC DateTime.
                mileStone.ArchiveGoTo(request.DateTime.ToDateTime());

                logger.Debug("{Method} end", nameof(ArchiveGoTo));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> ArchivePreviousFrame(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(ArchivePreviousFrame));

            return Task.Run(() =>
            {
                mileStone.ArchivePreviousFrame();

                logger.Debug("{Method} end", nameof(ArchivePreviousFrame));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> ArchiveNextFrame(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(ArchiveNextFrame));

            return Task.Run(() =>
            {
                mileStone.ArchiveNextFrame();

                logger.Debug("{Method} end", nameof(ArchiveNextFrame));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<DateResponse> GetCurrentTimestamp(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(GetCurrentTimestamp));

            return Task.Run(() =>
            {
                // Only the ticks of the returned value are used below.
                var currentTimestamp = mileStone.GetCurrentTimestamp();

                logger.Debug("{Method} end", nameof(GetCurrentTimestamp));

                // The value is relabelled as UTC without a shift, as in GetArchiveIntervals,
                // because FromDateTime rejects other kinds.
                return new DateResponse { DateTime = Timestamp.FromDateTime(new DateTime(currentTimestamp.Ticks, DateTimeKind.Utc)) };
            }, CancellationToken);
        }

        public override Task<EmptyResponse> TurnOnVisualPtzManagement(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(TurnOnVisualPtzManagement));

            return Task.Run(() =>
            {
                mileStone.TurnOnVisualPtzManagement();

                logger.Debug("{Method} end", nameof(TurnOnVisualPtzManagement));

                return new EmptyResponse();
            }, CancellationToken);
        }

        public override Task<EmptyResponse> TurnOffVisualPtzManagement(EmptyRequest request, ServerCallContext context)
        {
            logger.Debug("{Method}", nameof(TurnOffVisualPtzManagement));

            return Task.Run(() =>
            {
                // As with every call here, the task completes as cancelled once TerminateService
                // has run.
                mileStone.TurnOffVisualPtzManagement();

                logger.Debug("{Method} end", nameof(TurnOffVisualPtzManagement));

                return new EmptyResponse();
            }, CancellationToken);
        }
    }
}
