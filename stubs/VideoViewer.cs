// Stand-in for the client SDK's video viewer, which is not to be had here: a WinForms control that draws the
// camera's name, LIVE or the playback time, the camera's PTZ position and whether on-screen PTZ is on. No video.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VideoOS.Platform.Client
{
    public sealed class VideoViewer : Control
    {
        /// <summary>One frame at 25 frames a second.</summary>
        public static readonly TimeSpan FrameTime = TimeSpan.FromMilliseconds(40);

        private readonly Timer repaint = new() { Interval = 200 };
        private Item camera;
        private bool live = true;
        private bool ptzControl;
        private DateTime time = DateTime.UtcNow;
        private DateTime playedSince;
        private double speed;

        public VideoViewer()
        {
            BackColor = Color.Black;
            ForeColor = Color.White;
            repaint.Tick += (_, _) => Invalidate();
            repaint.Start();
        }

        public Item Camera
        {
            get => camera;
            set { camera = value; Invalidate(); }
        }

        public bool Live
        {
            get => live;
            set { live = value; Invalidate(); }
        }

        public bool PtzControl
        {
            get => ptzControl;
            set { ptzControl = value; Invalidate(); }
        }

        /// <summary>The playback time, UTC.</summary>
        public DateTime CurrentTime => time + TimeSpan.FromTicks((long)((DateTime.UtcNow - playedSince).Ticks * speed));

        public void GoTo(DateTime timeUtc)
        {
            time = timeUtc;
            playedSince = DateTime.UtcNow;
        }

        public void Play(double playSpeed)
        {
            GoTo(CurrentTime);
            speed = playSpeed;
        }

        public void Pause() => Play(0);

        public void NextFrame() => Step(FrameTime);

        public void PreviousFrame() => Step(-FrameTime);

        private void Step(TimeSpan frames)
        {
            Pause();
            GoTo(time + frames);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var text = "No camera";
            if (camera != null)
            {
                var status = Connection.GetCameraStatus(camera.FQID);
                text = $"{camera.Name}\n{(live ? "LIVE" : $"{CurrentTime:yyyy-MM-dd HH:mm:ss.fff} UTC")}\n" +
                       $"PTZ {status.Pan} / {status.Tilt} / {status.Zoom}\nOn-screen PTZ {(ptzControl ? "on" : "off")}";
            }
            using var brush = new SolidBrush(ForeColor);
            e.Graphics.DrawString(text, Font, brush, 8, 8);
        }
    }
}
