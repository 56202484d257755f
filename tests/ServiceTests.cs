/*
 * Runs the service's RPCs end to end against the stub server. xUnit builds one ServiceProcess for
 * the class but a new ServiceTests for each test, so the constructor logs in again before every
 * test, whatever the previous test left. Recording, events, alarms and PTZ positions persist in
 * the shared process, so tests compare against a time taken at their start or a status read
 * beforehand, not against absolute values. Only StartsServesAndEndsOnTerminate starts processes of
 * its own.
 */
using Google.Protobuf.WellKnownTypes;
using Grpc.Core;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xunit;

namespace MilestonePlayerExecutor.Tests
{
    public sealed class ServiceTests : IClassFixture<ServiceProcess>
    {
        private static readonly EmptyRequest Empty = new();
        private readonly MilestonePlayerExecutorService.MilestonePlayerExecutorServiceClient client;

        public ServiceTests(ServiceProcess service)
        {
            client = service.Client;
            client.Initialize(ServiceProcess.Login());
            client.Connect(Empty);
        }

        [Fact]
        public void StartsServesAndEndsOnTerminate()
        {
            // A process of its own, so terminating it leaves the shared one running.
            using var service = new ServiceProcess();
            service.Client.EmptyConnect(Empty);
            Assert.Contains($"Start service with settings: IP=127.0.0.1 Port={service.Port}", service.Log);

            // Nothing has logged in, so the stub's Connection throws for server info and element
            // loading, and no recording servers are loaded yet.
            Assert.False(service.Client.IsEventServerConnect(Empty).Bool);
            Assert.Throws<RpcException>(() => service.Client.GetServerInfo(Empty));
            Assert.Throws<RpcException>(() => service.Client.LoadElements(Empty));
            Assert.Empty(service.Client.GetRecordingServers(Empty).Items);

            service.Client.TerminateService(Empty);
            Assert.True(service.Process.WaitForExit(10000));

            // Without --port the program must exit with code 1 within 10 seconds; otherwise it is
            // killed so it does not outlive the test.
            using var withoutPort = Process.Start(new ProcessStartInfo("mono", $"\"{ServiceProcess.Exe}\" --ip 127.0.0.1") { UseShellExecute = false });
            var ended = withoutPort.WaitForExit(10000);
            if (!ended)
                withoutPort.Kill();
            Assert.True(ended);
            Assert.Equal(1, withoutPort.ExitCode);
        }

        [Fact]
        public void LogsInAndRefusesWrongPasswordOrServer()
        {
            // The stub's UnauthorizedAccessException message reaches the client as Status.Detail,
            // where ErrorInterceptor puts the exception message.
            client.Initialize(ServiceProcess.Login("wrong"));
            var refused = Assert.Throws<RpcException>(() => client.Connect(Empty));
            Assert.Contains("refused the login", refused.Status.Detail);

            // Port 1 is taken to differ from server.json's port, so the stub's host-and-port check
            // fails before the password is looked at.
            client.Initialize(ServiceProcess.Login(port: 1));
            var missing = Assert.Throws<RpcException>(() => client.Connect(Empty));
            Assert.Contains("No server answers", missing.Status.Detail);

            client.Initialize(ServiceProcess.Login());
            client.Connect(Empty);
            Assert.True(client.IsEventServerConnect(Empty).Bool);
            var info = client.GetServerInfo(Empty);
            Assert.Equal((string)ServiceProcess.ServerData["License"], info.ProductLicense);
            Assert.Equal((string)ServiceProcess.ServerData["Version"], info.ProductVersion);
        }

        [Fact]
        public void ReadsRecordingServersAndCamerasWithStatus()
        {
            client.LoadElements(Empty);

            var servers = client.GetRecordingServers(Empty).Items.Select(JObject.Parse).ToList();
            var expected = (JArray)ServiceProcess.ServerData["RecordingServers"];
            // Servers must come back in server.json's order, named through
            // RecordingServerItem.Name, each with as many cameras as the file lists.
            Assert.Equal(expected.Select(s => (string)s["Name"]), servers.Select(s => (string)s["RecordingServerItem"]["Name"]));
            Assert.Equal(expected.Select(s => ((JArray)s["Cameras"]).Count), servers.Select(s => ((JArray)s["Cameras"]).Count));

            var cameras = client.GetCameraItemsWithStatus(Empty).Items.Select(JObject.Parse).ToList();
            // Cameras are flattened server by server on both sides, so the ids must match in file
            // order.
            Assert.Equal(expected.SelectMany(s => s["Cameras"]).Select(c => (string)c["Id"]),
                cameras.Select(c => (string)c["CameraItem"]["FQID"]["ObjectId"]));
            Assert.All(cameras, c => Assert.NotNull(c["CameraStatus"]["Recording"]));
        }

        [Fact]
        public void RecordsIntervalsThatOverlapTheRange()
        {
            var recorded = new CameraIdReqest { CameraId = ServiceProcess.CameraId(0, 0) };
            var other = ServiceProcess.CameraId(0, 1);
            // Taken before StartRecord, so the ranges asked for below cover the interval's start.
            var before = DateTime.UtcNow;
            client.StartRecord(recorded);
            Thread.Sleep(300);
            // While recording, the stub reports one interval that ends at the moment of the call.
            var open = Assert.Single(Intervals(recorded.CameraId, before, DateTime.UtcNow.AddMinutes(1)));
            Assert.InRange(open.EndUtc.ToDateTime(), DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
            Assert.True(CameraStatus(recorded.CameraId).Value<bool>("Recording"));
            client.StopRecord(recorded);
            Assert.False(CameraStatus(recorded.CameraId).Value<bool>("Recording"));

            var interval = Assert.Single(Intervals(recorded.CameraId, before.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1)));
            // At least the 300 ms slept between start and stop, with room up to 10 seconds for
            // slow calls.
            Assert.InRange(interval.EndUtc.ToDateTime() - interval.BeginUtc.ToDateTime(), TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(10));
            Assert.Empty(Intervals(other, before.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1)));
            // An interval matches when BeginUTC <= to and EndUTC >= from, so a range ending an
            // hour before the start, or one starting a second after the stop, matches nothing.
            Assert.Empty(Intervals(recorded.CameraId, before.AddHours(-2), before.AddHours(-1)));
            Assert.Empty(Intervals(recorded.CameraId, DateTime.UtcNow.AddSeconds(1), DateTime.UtcNow.AddHours(1)));
        }

        [Fact]
        public void KeepsEventsAndAlarmsFromTheirTimeOn()
        {
            var camera = ServiceProcess.CameraId(1, 0);
            // MileStone.Send stamps each header with the current UTC time, and the loads keep
            // headers at or after before, so older messages drop out.
            var before = Timestamp.FromDateTime(DateTime.UtcNow);
            client.SendDataToServer(new SendDataToServerRequest { EventName = "Door", EventType = "Access", EventMessage = "opened", CameraId = camera });
            client.SendDataToServer(new SendDataToServerRequest { EventName = "Door", EventType = "Access", EventMessage = "closed", CameraId = camera });
            client.SendAlarmToServer(new SendAlarmToServerRequest
            {
                AlarmName = "Intrusion", AlarmType = "Perimeter", AlarmMessage = "fence", State = 4, StateName = "In progress",
                Description = "north side", CameraId = camera
            });

            var events = client.LoadEvents(new DateRequest { DateTime = before }).Items.Select(JObject.Parse).ToList();
            // Events come back in the order they were sent, each with the camera as the header's
            // Source.
            Assert.Equal(new[] { "opened", "closed" }, events.Select(e => (string)e["EventHeader"]["Message"]));
            Assert.All(events, e => Assert.Equal(camera, (string)e["EventHeader"]["Source"]["FQID"]["ObjectId"]));
            var alarm = JObject.Parse(Assert.Single(client.LoadAlarms(new DateRequest { DateTime = before }).Items));
            Assert.Equal("Intrusion", (string)alarm["EventHeader"]["Name"]);
            Assert.Equal(4, (int)alarm["State"]);
            Assert.Equal("In progress", (string)alarm["StateName"]);

            var after = new DateRequest { DateTime = Timestamp.FromDateTime(DateTime.UtcNow.AddSeconds(1)) };
            Assert.Empty(client.LoadEvents(after).Items);
            Assert.Empty(client.LoadAlarms(after).Items);
        }

        [Fact]
        public void MovesPtzCamera()
        {
            var camera = ServiceProcess.CameraId(1, 0);
            // Compares differences, not positions, because the camera keeps what earlier moves
            // did: a pan of 3 before becomes 13 after.
            var from = CameraStatus(camera);
            client.PtzMove(new PtzMoveRequest { CameraId = camera, Pan = 10, Tilt = -5, Zoom = 2 });
            var to = CameraStatus(camera);
            Assert.Equal(new[] { 10, -5, 2 }, new[] { "Pan", "Tilt", "Zoom" }.Select(axis => (int)to[axis] - (int)from[axis]));
        }

        [Fact]
        public void UnknownCameraFailsTheCall()
        {
            var unknown = Guid.NewGuid().ToString();
            // The stub's KeyNotFoundException message names the id and reaches the client in
            // Status.Detail.
            var error = Assert.Throws<RpcException>(() => client.StartRecord(new CameraIdReqest { CameraId = unknown }));
            Assert.Contains(unknown, error.Status.Detail);
            // Send looks up the header's Source camera first, so an event for an unknown camera
            // fails before anything is stored.
            Assert.Throws<RpcException>(() => client.SendDataToServer(new SendDataToServerRequest { EventName = "x", CameraId = unknown }));
            client.EmptyConnect(Empty);
        }

        [Fact]
        public void PlaysBackInTheVideoWindow()
        {
            var login = ServiceProcess.Login();
            // Logs in once more and opens the window; both handles come back as strings and must
            // parse to non-zero numbers.
            var handles = client.CreateVideoControl(new CreateVideoControlRequest
            {
                Uri = login.Uri, Login = login.Login, Password = login.Password, AuthType = login.AuthType
            });
            Assert.NotEqual(0L, long.Parse(handles.ConrolHandle));
            Assert.NotEqual(0L, long.Parse(handles.WindowHandle));
            client.SetVideoControlSource(new SetVideoControlSourceRequest { CameraId = ServiceProcess.CameraId(0, 1), LiveVideo = false });
            client.TurnOnVisualPtzManagement(Empty);
            client.TurnOffVisualPtzManagement(Empty);

            var date = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
            client.ArchiveGoTo(new DateRequest { DateTime = Timestamp.FromDateTime(date) });
            // A new stub viewer starts at speed 0, so after GoTo its time stays exactly at date.
            Assert.Equal(date, Now());
            // One frame is 40 ms at 25 frames a second, and a step pauses first, so the time stays
            // exact.
            client.ArchiveNextFrame(Empty);
            Assert.Equal(date.AddMilliseconds(40), Now());
            client.ArchivePreviousFrame(Empty);
            Assert.Equal(date, Now());

            // At speed 2 the 300 ms sleep alone advances at least 600 ms; the range allows 500 ms
            // up to 10 seconds.
            client.ArchivePlay(new SetSpeedRequest { Speed = 2 });
            Thread.Sleep(300);
            client.ArchivePause(Empty);
            var paused = Now();
            Assert.InRange(paused, date.AddMilliseconds(500), date.AddSeconds(10));
            Thread.Sleep(200);
            Assert.Equal(paused, Now());
        }

        private DateTime Now() => client.GetCurrentTimestamp(Empty).DateTime.ToDateTime();

        private JToken CameraStatus(string cameraId)
        {
            client.LoadElements(Empty);
            return client.GetCameraItemsWithStatus(Empty).Items.Select(JObject.Parse)
                .Single(c => (string)c["CameraItem"]["FQID"]["ObjectId"] == cameraId)["CameraStatus"];
        }

        /// <summary>
        /// Timestamp.FromDateTime accepts only DateTimeKind.Utc values, which holds for every time
        /// here, each built from DateTime.UtcNow or a UTC date.
        /// </summary>
        private ArchiveInterval[] Intervals(string cameraId, DateTime from, DateTime to) =>
            client.GetArchiveIntervals(new GetArchiveIntervalsRequest
            {
                CameraId = cameraId, FromTime = Timestamp.FromDateTime(from), ToTime = Timestamp.FromDateTime(to)
            }).ArchiveIntervals.ToArray();
    }
}
