/*
 * Shows a startup window with the product name, an animated logo, a status line and a progress bar
 * that other threads can update. The logo frames are decoded on a worker thread and cached in a
 * static field for later instances. A timer cycles the frames, and the Closed handler stops it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using WelteVia.Services;

namespace WelteVia
{
    public partial class SplashWindow : Window
    {
        private static readonly TimeSpan FrameInterval = TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// Shared across instances, so later windows skip decoding once a decode has succeeded.
        /// </summary>
        private static BitmapSource[]? _logoFrames;
        private DispatcherTimer? _logoTimer;
        private int _logoFrame;

        public SplashWindow()
        {
            InitializeComponent();
            ProductNameText.Text = ProductIdentity.DisplayName;
            Loaded += (_, _) => StartLogoAnimation();
            Closed += (_, _) => _logoTimer?.Stop();
        }

        private async void StartLogoAnimation()
        {
            var frames = _logoFrames;
            if (frames is null)
            {
                try
                {
                    // The await resumes on the UI thread, so the LogoImage updates below need no
                    // dispatch.
                    frames = await Task.Run(DecodeLogoFrames);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("[splash] logo decode failed: " + ex.Message);
                    return;
                }
                _logoFrames = frames;
            }

            // The window may have closed during decoding, in which case no image is set and no
            // timer is started.
            if (frames.Length == 0 || !IsLoaded) return;

            LogoImage.Source = frames[0];
            if (frames.Length == 1) return;

            _logoTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = FrameInterval };
            _logoTimer.Tick += (_, _) =>
            {
                // Wraps around, so with 30 frames index 29 goes back to 0.
                _logoFrame = (_logoFrame + 1) % frames.Length;
                LogoImage.Source = frames[_logoFrame];
            };
            _logoTimer.Start();
        }

        private static BitmapSource[] DecodeLogoFrames()
        {
            var decoder = BitmapDecoder.Create(
                new Uri("pack://application:,,,/Resources/evnovia-splash.gif", UriKind.Absolute),
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            var frames = new BitmapSource[decoder.Frames.Count];
            for (int i = 0; i < decoder.Frames.Count; i++)
            {
                var frame = decoder.Frames[i];
                // Frozen frames can be created on the worker thread and still be used by the UI
                // thread.
                frame.Freeze();
                frames[i] = frame;
            }
            return frames;
        }

        public void SetStatus(string text)
        {
            if (Dispatcher.CheckAccess())
            {
                StatusText.Text = text;
                return;
            }
            // Invoke blocks the calling thread until the UI thread has applied the text.
            Dispatcher.Invoke(() => StatusText.Text = text);
        }

        public void SetProgress(double? percent)
        {
            if (Dispatcher.CheckAccess())
            {
                ApplyProgress(percent);
                return;
            }
            Dispatcher.Invoke(() => ApplyProgress(percent));
        }

        private void ApplyProgress(double? percent)
        {
            // Null shows the indeterminate pill; a number shows the fill bar instead.
            if (percent is not double value)
            {
                ProgressFill.Visibility = Visibility.Collapsed;
                ProgressPill.Visibility = Visibility.Visible;
                return;
            }

            ProgressPill.Visibility = Visibility.Collapsed;
            ProgressFill.Visibility = Visibility.Visible;
            // ActualWidth is 0 before layout, so the window width minus a fixed margin is used
            // instead. At 50 percent, a 300-pixel track gives a 150-pixel fill; values outside
            // 0–100 are clamped.
            var trackWidth = ProgressTrack.ActualWidth > 0 ? ProgressTrack.ActualWidth : Width - 56;
            ProgressFill.Width = trackWidth * (Math.Clamp(value, 0, 100) / 100);
        }
    }
}
