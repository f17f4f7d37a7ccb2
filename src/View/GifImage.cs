/*
 * Plays a GIF by swapping Source between its decoded frames. Setting GifSource decodes the file,
 * shows frame 0 and builds a looping animation of FrameIndex over all frames; StartAnimation runs
 * it and each FrameIndex change shows that frame through the property's callback, while
 * StopAnimation removes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ROAHelper.View
{
    /// <summary>
    /// An image that plays the frames of its GIF while animated.
    /// </summary>
    public class GifImage : Image
    {
        public static readonly DependencyProperty FrameIndexProperty = DependencyProperty.Register(
            "FrameIndex", typeof(int), typeof(GifImage),
            new UIPropertyMetadata(0, (d, e) => ((GifImage)d).ShowFrame((int)e.NewValue)));

        private GifBitmapDecoder gifDecoder;
        private Int32Animation animation;
        private string gifSource;

        public string GifSource
        {
            get { return gifSource; }
            set
            {
                gifSource = value;
                gifDecoder = new GifBitmapDecoder(new Uri(value, UriKind.RelativeOrAbsolute),
                    BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                int frameCount = gifDecoder.Frames.Count;
                // Each frame gets 100 ms whatever delays the GIF stores: 12 frames animate
                // FrameIndex from 0 to 11 over 1.2 s, then start over.
                animation = new Int32Animation(0, frameCount - 1, new Duration(TimeSpan.FromMilliseconds(100 * frameCount)))
                {
                    RepeatBehavior = RepeatBehavior.Forever
                };
                ShowFrame(0);
            }
        }

        private void ShowFrame(int frameIndex)
        {
            Source = gifDecoder.Frames[frameIndex];
        }

        public void StartAnimation()
        {
            BeginAnimation(FrameIndexProperty, animation);
        }

        public void StopAnimation()
        {
            // With the animation removed FrameIndex falls back to its base value, 0 unless set, so
            // the first frame is shown again.
            BeginAnimation(FrameIndexProperty, null);
        }
    }
}
