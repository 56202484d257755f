// Stand-in for the video management server and its client SDK (namespace VideoOS.Platform), which are not to be
// had here: not the real SDK, only the members this program calls. The server, its user, recording servers and
// cameras come from server.json beside the program (stubs/server.json); it keeps the login, recording, recorded
// intervals, events, alarms and PTZ positions in memory, so every answer comes from what the caller did.
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using VideoOS.Platform.Data;
using VideoOS.Platform.SDK.StatusClient.StatusEventArgs;

namespace VideoOS.Platform
{
    /// <summary>
    /// This stub's FQID holds only ObjectId, whereas the SDK's FQID also carries ServerId, ParentId
    /// and Kind, among others.
    /// </summary>
    public sealed class FQID
    {
        public Guid ObjectId { get; set; }
    }

    /// <summary>
    /// The SDK's Item offers more than FQID and Name, such as Properties and GetChildren; this stub
    /// has only these two.
    /// </summary>
    public sealed class Item
    {
        public FQID FQID { get; set; }

        public string Name { get; set; }
    }

    /// <summary>The login to the server, one for the whole process, and what the server does for it.</summary>
    public static class Connection
    {
        private static readonly object sync = new();
        private static readonly ServerData server = JsonConvert.DeserializeObject<ServerData>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.json")));

        public static bool Connected { get; private set; }

        private static ServerData Server => Connected ? server : throw new InvalidOperationException("Not logged in to the server");

        public static string License => Server.License;

        public static string Version => Server.Version;

        public static void Login(Uri uri, NetworkCredential credential, string authType)
        {
            if (uri.Host != server.Uri.Host || uri.Port != server.Uri.Port)
                throw new WebException($"No server answers at {uri}", WebExceptionStatus.ConnectFailure);
            if (credential.UserName != server.User || credential.Password != server.Password ||
                !string.Equals(authType, server.AuthType, StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException($"{uri} refused the login of '{credential.UserName}' ({authType}): wrong user, password or authentication type");
            Connected = true;
        }

        public static void Logout() => Connected = false;

        public static IEnumerable<Item> GetRecordingServers() => Server.RecordingServers.Select(r => r.ToItem()).ToList();

        public static IEnumerable<Item> GetCameras(FQID recordingServer) =>
            Server.RecordingServers.Single(r => r.Id == recordingServer.ObjectId).Cameras.Select(c => c.ToItem()).ToList();

        public static Item GetCamera(Guid id) => Camera(id).ToItem();

        public static CameraStateChangedEventArgs GetCameraStatus(FQID camera)
        {
            lock (sync)
            {
                var c = Camera(camera.ObjectId);
                return new CameraStateChangedEventArgs { Recording = c.RecordingSince != null, Pan = c.Pan, Tilt = c.Tilt, Zoom = c.Zoom };
            }
        }

        public static void StartRecord(FQID camera)
        {
            lock (sync)
            {
                var c = Camera(camera.ObjectId);
                c.RecordingSince ??= DateTime.UtcNow;
            }
        }

        public static void StopRecord(FQID camera)
        {
            lock (sync)
            {
                var c = Camera(camera.ObjectId);
                if (c.RecordingSince is DateTime since)
                    c.Intervals.Add(new RecordedInterval(since, DateTime.UtcNow));
                c.RecordingSince = null;
            }
        }

        /// <summary>The camera's recorded intervals that overlap the range; one still recording ends now.</summary>
        public static IEnumerable<RecordedInterval> GetRecordedIntervals(FQID camera, DateTime fromUtc, DateTime toUtc)
        {
            lock (sync)
            {
                var c = Camera(camera.ObjectId);
                var recording = c.RecordingSince is DateTime since ? new[] { new RecordedInterval(since, DateTime.UtcNow) } : new RecordedInterval[0];
                return c.Intervals.Concat(recording).Where(i => i.BeginUTC <= toUtc && i.EndUTC >= fromUtc).ToList();
            }
        }

        /// <summary>Keeps an <see cref="EventData"/> or an <see cref="Alarm"/>.</summary>
        public static void Send(object data)
        {
            if (data is not EventData and not Alarm)
                throw new ArgumentException($"The server takes events and alarms, not {data?.GetType().Name}");
            lock (sync)
                Server.Received.Add(data);
        }

        public static IEnumerable<EventData> GetEvents(DateTime fromUtc) => Received<EventData>(e => e.EventHeader, fromUtc);

        public static IEnumerable<Alarm> GetAlarms(DateTime fromUtc) => Received<Alarm>(a => a.EventHeader, fromUtc);

        /// <summary>Moves the camera by the given steps from where it is.</summary>
        public static void PtzMove(FQID camera, short pan, short tilt, short zoom)
        {
            lock (sync)
            {
                var c = Camera(camera.ObjectId);
                c.Pan += pan;
                c.Tilt += tilt;
                c.Zoom += zoom;
            }
        }

        private static List<T> Received<T>(Func<T, EventHeader> header, DateTime fromUtc)
        {
            lock (sync)
                return Server.Received.OfType<T>().Where(d => header(d).Timestamp >= fromUtc).ToList();
        }

        private static CameraData Camera(Guid id) =>
            Server.RecordingServers.SelectMany(r => r.Cameras).FirstOrDefault(c => c.Id == id)
            ?? throw new KeyNotFoundException($"The server has no camera {id}");

        private class ItemData
        {
            public Guid Id { get; set; }

            public string Name { get; set; }

            public Item ToItem() => new() { FQID = new FQID { ObjectId = Id }, Name = Name };
        }

        private sealed class CameraData : ItemData
        {
            public DateTime? RecordingSince { get; set; }

            public int Pan { get; set; }

            public int Tilt { get; set; }

            public int Zoom { get; set; }

            public List<RecordedInterval> Intervals { get; } = new();
        }

        private sealed class RecordingServerData : ItemData
        {
            public List<CameraData> Cameras { get; set; }
        }

        private sealed class ServerData
        {
            public Uri Uri { get; set; }

            public string User { get; set; }

            public string Password { get; set; }

            public string AuthType { get; set; }

            public string License { get; set; }

            public string Version { get; set; }

            public List<RecordingServerData> RecordingServers { get; set; }

            public List<object> Received { get; } = new();
        }
    }
}

namespace VideoOS.Platform.Data
{
    public sealed class EventHeader
    {
        public Guid ID { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Message { get; set; }

        public Item Source { get; set; }

        public DateTime Timestamp { get; set; }
    }

    public sealed class EventSequence
    {
    }

    public sealed class EventData
    {
        public EventHeader EventHeader { get; set; }

        public EventSequence EventSequence { get; set; }
    }

    public sealed class Alarm
    {
        public EventHeader EventHeader { get; set; }

        public string StateName { get; set; }

        public ushort State { get; set; }

        public string Description { get; set; }
    }

    public sealed class RecordedInterval
    {
        public RecordedInterval(DateTime beginUtc, DateTime endUtc)
        {
            BeginUTC = beginUtc;
            EndUTC = endUtc;
        }

        public DateTime BeginUTC { get; }

        public DateTime EndUTC { get; }
    }
}

namespace VideoOS.Platform.SDK.StatusClient.StatusEventArgs
{
    public sealed class CameraStateChangedEventArgs : EventArgs
    {
        public bool Recording { get; set; }

        public int Pan { get; set; }

        public int Tilt { get; set; }

        public int Zoom { get; set; }
    }
}
