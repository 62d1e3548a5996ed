// Stand-in for the XamlAnimatedGif package, which is not served here. It holds only what
// _tellaLio uses: the attached Loaded event and SetSourceUri, which shows a still image or the
// frames of a GIF in turn.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace XamlAnimatedGif
{
    public static class AnimationBehavior
    {
        /// <summary>
        /// Raised on the Image once the first frame of a new source is shown.
        /// </summary>
        public static readonly RoutedEvent LoadedEvent = EventManager.RegisterRoutedEvent(
            "Loaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AnimationBehavior));

        // The timer that steps an Image's frames, kept so that a new source stops the old one.
        private static readonly DependencyProperty TimerProperty = DependencyProperty.RegisterAttached(
            "Timer", typeof(DispatcherTimer), typeof(AnimationBehavior));

        public static void AddLoadedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            (d as UIElement)?.AddHandler(LoadedEvent, handler);
        }

        public static void RemoveLoadedHandler(DependencyObject d, RoutedEventHandler handler)
        {
            (d as UIElement)?.RemoveHandler(LoadedEvent, handler);
        }

        /// <summary>
        /// Gets the file at an absolute http, https or file address and shows it on the Image: a
        /// GIF's frames in turn, each for its own delay, over and over; any other image as it is.
        /// </summary>
        public static void SetSourceUri(Image image, Uri uri)
        {
            (image.GetValue(TimerProperty) as DispatcherTimer)?.Stop();
            byte[] data;
            using (var client = new WebClient())
            {
                data = client.DownloadData(uri);
            }
            var decoder = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            var frames = new List<BitmapSource>();
            var delays = new List<TimeSpan>();
            if (decoder is GifBitmapDecoder && decoder.Frames.Count > 1)
            {
                Compose(decoder, frames, delays);
            }
            else
            {
                frames.Add(decoder.Frames[0]);
            }
            image.Source = frames[0];
            image.RaiseEvent(new RoutedEventArgs(LoadedEvent, image));
            if (frames.Count > 1)
            {
                int index = 0;
                var timer = new DispatcherTimer { Interval = delays[0] };
                timer.Tick += (sender, e) =>
                {
                    index = (index + 1) % frames.Count;
                    image.Source = frames[index];
                    timer.Interval = delays[index];
                };
                image.SetValue(TimerProperty, timer);
                timer.Start();
            }
        }

        /// <summary>
        /// A GIF frame holds only the part that changes, so each one is drawn at its place over
        /// what the frames before it left, and the whole picture is kept.
        /// </summary>
        private static void Compose(BitmapDecoder decoder, List<BitmapSource> frames, List<TimeSpan> delays)
        {
            var whole = new Rect(0, 0,
                Query(decoder.Metadata, "/logscrdesc/Width", (ushort)decoder.Frames[0].PixelWidth),
                Query(decoder.Metadata, "/logscrdesc/Height", (ushort)decoder.Frames[0].PixelHeight));
            BitmapSource under = null;
            var cleared = new Rect();
            foreach (var frame in decoder.Frames)
            {
                var metadata = (BitmapMetadata)frame.Metadata;
                var place = new Rect(Query(metadata, "/imgdesc/Left", (ushort)0), Query(metadata, "/imgdesc/Top", (ushort)0),
                    frame.PixelWidth, frame.PixelHeight);
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    if (under != null)
                    {
                        context.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                            new RectangleGeometry(whole), new RectangleGeometry(cleared)));
                        context.DrawImage(under, whole);
                        context.Pop();
                    }
                    context.DrawImage(frame, place);
                }
                var shown = new RenderTargetBitmap((int)whole.Width, (int)whole.Height, 96, 96, PixelFormats.Pbgra32);
                shown.Render(visual);
                shown.Freeze();
                frames.Add(shown);
                // The delay is in hundredths of a second; 0 and 1 are shown for 0.1 s.
                int delay = Query(metadata, "/grctlext/Delay", (ushort)0);
                delays.Add(TimeSpan.FromMilliseconds(delay > 1 ? delay * 10 : 100));
                // Disposal 2 clears the frame's place before the next one, 3 brings back what was
                // under it, and the others leave it.
                byte disposal = Query(metadata, "/grctlext/Disposal", (byte)0);
                if (disposal != 3)
                {
                    under = shown;
                    cleared = disposal == 2 ? place : new Rect();
                }
            }
        }

        private static T Query<T>(BitmapMetadata metadata, string query, T fallback)
        {
            return metadata?.GetQuery(query) is T value ? value : fallback;
        }
    }
}
