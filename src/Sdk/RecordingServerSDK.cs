/*
 * Pairs a recording server's item with its cameras. The constructor reads the cameras from the
 * connection once and gives each one this object as Parent, while GetCameraStatus asks the
 * connection anew on every call.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.SDK.StatusClient.StatusEventArgs;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Sdk
{
    [JsonObject]
    public sealed class RecordingServerSDK
    {
        public RecordingServerSDK(Item recordingServer)
        {
            RecordingServerItem = recordingServer;
            Cameras = Connection.GetCameras(recordingServer.FQID).Select(camera => new CameraSDK(camera) { Parent = this }).ToList();
        }

        public Item RecordingServerItem { get; set; }

        public List<CameraSDK> Cameras { get; set; }

        public CameraStateChangedEventArgs GetCameraStatus(FQID camera) => Connection.GetCameraStatus(camera);
    }
}
