/*
 * Drives the video management server through the SDK's process-wide Connection and returns results
 * mostly as JSON strings. Initialize stores the address, credential and authentication type, and
 * Connect logs in with them. LoadElements takes a snapshot of the recording servers and their
 * cameras, which GetRecordingServers and GetCameraItemsWithStatus then read. The static members
 * need only the login and look a camera up by its Guid string on every call. CreateVideoControl
 * logs in and runs a form holding a VideoViewer on an STA thread of its own, and every later
 * viewer call is marshalled onto that thread through the window, so CreateVideoControl has to come
 * first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using TallaRen.Cynovex.MilestonePlayerExecutor.Contracts.Messaging;
using TallaRen.Cynovex.MilestonePlayerExecutor.Sdk.Common;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Sdk
{
    /// <summary>
    /// The video management server through its client SDK. The SDK's login is one for the whole process, so
    /// what needs no more than the login is static.
    /// </summary>
    internal sealed class MileStone : IDisposable
    {
        /// <summary>
        /// Set by Initialize and read only by Connect, so Initialize has to run before Connect.
        /// </summary>
        private Uri serverUri;
        private NetworkCredential credential;
        private string authType;
        /// <summary>
        /// Empty until LoadElements runs, so before that GetRecordingServers and
        /// GetCameraItemsWithStatus return empty lists.
        /// </summary>
        private List<RecordingServerSDK> recordingServers = new();
        /// <summary>
        /// Both are created on the UI thread in CreateVideoControl and stay null until it runs;
        /// OnViewer dereferences window, so a viewer call made earlier throws
        /// NullReferenceException.
        /// </summary>
        private Form window;
        private VideoViewer viewer;

        public void Initialize(Uri uri, string login, string password, string authenticationType)
        {
            serverUri = uri;
            credential = new NetworkCredential(login, password);
            authType = authenticationType;
        }

        public void Connect() => Connection.Login(serverUri, credential, authType);

        public static (string, string) GetServerInfo() => (Connection.License, Connection.Version);

        public bool IsEventServerConnect() => Connection.Connected;

        /// <summary>
        /// Replaces the snapshot as a whole, and each RecordingServerSDK reads its cameras in its
        /// constructor, so cameras show up only as of the latest call.
        /// </summary>
        public void LoadElements() =>
            recordingServers = Connection.GetRecordingServers().Select(server => new RecordingServerSDK(server)).ToList();

        public IEnumerable<string> GetRecordingServers() => recordingServers.Select(server => JsonConvert.SerializeObject(server)).ToList();

        public IEnumerable<string> GetCameraItemsWithStatus() =>
            recordingServers.SelectMany(server => server.Cameras).Select(camera =>
            {
                camera.UpdateCameraStatus();
                return JsonConvert.SerializeObject(camera);
            }).ToList();

        public static void StartRecord(string cameraId) => Connection.StartRecord(GetCamera(cameraId).FQID);

        public static void StopRecord(string cameraId) => Connection.StopRecord(GetCamera(cameraId).FQID);

        public static IEnumerable<RecordedInterval> GetArchiveIntervals(string cameraId, DateTime beginTimeUtc, DateTime endTimeUtc) =>
            Connection.GetRecordedIntervals(GetCamera(cameraId).FQID, beginTimeUtc, endTimeUtc);

        public static void SendDataToServer(string eventName, string eventType, string eventMessage, string cameraId) =>
            Send(new EventMessage(eventName, eventType, eventMessage, cameraId));

        public static void SendAlarmToServer(string alarmName, string alarmType, string alarmMessage, ushort state,
            string stateName, string description, string cameraId) =>
            Send(new AlarmMessage(alarmName, alarmType, alarmMessage, state, stateName, description, cameraId));

        public IEnumerable<string> LoadEvents(DateTime fromUtc) => Connection.GetEvents(fromUtc).Select(e => JsonConvert.SerializeObject(e)).ToList();

        public IEnumerable<string> LoadAlarms(DateTime fromUtc) => Connection.GetAlarms(fromUtc).Select(a => JsonConvert.SerializeObject(a)).ToList();

        public void PtzMove(string cameraId, short pan, short tilt, short zoom) => Connection.PtzMove(GetCamera(cameraId).FQID, pan, tilt, zoom);

        /// <summary>Logs in, then opens the window with the viewer on a UI thread of its own.</summary>
        public (IntPtr, IntPtr) CreateVideoControl(Uri uri, string login, string password, string authenticationType)
        {
            Initialize(uri, login, password, authenticationType);
            Connect();
            // Set once the window is shown, when its handles exist and the message loop can serve
            // Invoke; disposed when this method returns, after the Wait.
            using var shown = new ManualResetEventSlim();
            var uiThread = new Thread(() =>
            {
                viewer = new VideoViewer { Dock = DockStyle.Fill };
                window = new Form { Text = "Video", Width = 640, Height = 360 };
                window.Controls.Add(viewer);
                window.Shown += (_, _) => shown.Set();
                Application.Run(window);
            }) { IsBackground = true };
            // Windows Forms needs a single-threaded apartment, and SetApartmentState must be
            // called before Start.
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
            shown.Wait();
            return OnViewer(() => (viewer.Handle, window.Handle));
        }

        public void SetVideoControlSource(string cameraId, bool liveVideo)
        {
            // Looked up on the calling thread, so an unknown or malformed id throws before the
            // viewer is touched.
            var camera = GetCamera(cameraId);
            OnViewer(() =>
            {
                viewer.Live = liveVideo;
                viewer.Camera = camera;
            });
        }

        public void TurnOnVisualPtzManagement() => OnViewer(() => viewer.PtzControl = true);

        public void TurnOffVisualPtzManagement() => OnViewer(() => viewer.PtzControl = false);

        public void ArchivePause() => OnViewer(viewer.Pause);

        public void ArchivePlay(double speed) => OnViewer(() => viewer.Play(speed));

        public void ArchiveGoTo(DateTime timeUtc) => OnViewer(() => viewer.GoTo(timeUtc));

        public void ArchivePreviousFrame() => OnViewer(viewer.PreviousFrame);

        public void ArchiveNextFrame() => OnViewer(viewer.NextFrame);

        public DateTime GetCurrentTimestamp() => OnViewer(() => viewer.CurrentTime);

        public void Dispose()
        {
            if (window != null)
                OnViewer(window.Close);
            Connection.Logout();
        }

        /// <summary>
        /// Guid.Parse throws FormatException for a string that is not a Guid, before the connection
        /// is asked.
        /// </summary>
        private static Item GetCamera(string cameraId) => Connection.GetCamera(Guid.Parse(cameraId));

        private static void Send(MessageWrapper message)
        {
            // Every message gets a fresh ID and the current UTC time; the Source lookup throws for
            // an unknown camera before anything is sent.
            var header = new EventHeader
            {
                ID = Guid.NewGuid(),
                Name = message.Name,
                Type = message.Type,
                Message = message.Message,
                Source = GetCamera(message.ItemID),
                Timestamp = DateTime.UtcNow
            };
            Connection.Send(message.ConfigurateData(header));
        }

        /// <summary>
        /// Control.Invoke runs the delegate on the thread that owns the window, waits for it to
        /// finish and rethrows its exception to the caller; the generic overload casts the returned
        /// object back to T.
        /// </summary>
        private void OnViewer(Action action) => window.Invoke(action);

        private T OnViewer<T>(Func<T> func) => (T)window.Invoke(func);
    }
}
