/*
 * Wraps a platform camera item for JSON output and holds its latest status, which is refreshed on
 * demand through the owning recording server.
 */
using Newtonsoft.Json;
using VideoOS.Platform.SDK.StatusClient.StatusEventArgs;

namespace TallaRen.Cynovex.MilestonePlayerExecutor.Sdk
{
    [JsonObject]
    public sealed class CameraSDK
    {
        public CameraSDK(VideoOS.Platform.Item camera)
        {
            CameraItem = camera;
        }

        [JsonIgnore] public RecordingServerSDK Parent { get; set; }

        public VideoOS.Platform.Item CameraItem { get; set; }

        public CameraStateChangedEventArgs CameraStatus { get; set; }

        /// <summary>
        /// Parent and CameraItem must be set first, or this throws a NullReferenceException.
        /// </summary>
        public void UpdateCameraStatus() => CameraStatus = Parent.GetCameraStatus(CameraItem.FQID);
    }
}
