// Stand-in for WpfAnimatedGif's ImageBehavior (package not served): plays a GIF's frames on an Image with WPF's own decoder.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif
{
    /// <summary>
    /// Setting AnimatedSource shows the image; a GIF of more than one frame is then played by an animation
    /// of Image.Source, frame by frame with each frame's own delay, as often as RepeatBehavior says
    /// (Forever when it is not set). Setting either property again restarts the animation.
    /// </summary>
    public static class ImageBehavior
    {
        public static readonly DependencyProperty AnimatedSourceProperty = DependencyProperty.RegisterAttached(
            "AnimatedSource", typeof(ImageSource), typeof(ImageBehavior), new PropertyMetadata(null, Changed));

        public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached(
            "RepeatBehavior", typeof(RepeatBehavior), typeof(ImageBehavior), new PropertyMetadata(RepeatBehavior.Forever, Changed));

        public static ImageSource GetAnimatedSource(Image image) => (ImageSource)image.GetValue(AnimatedSourceProperty);

        public static void SetAnimatedSource(Image image, ImageSource value) => image.SetValue(AnimatedSourceProperty, value);

        public static RepeatBehavior GetRepeatBehavior(Image image) => (RepeatBehavior)image.GetValue(RepeatBehaviorProperty);

        public static void SetRepeatBehavior(Image image, RepeatBehavior value) => image.SetValue(RepeatBehaviorProperty, value);

        static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            Image image = (Image)d;
            ImageSource source = GetAnimatedSource(image);
            image.BeginAnimation(Image.SourceProperty, null);
            image.Source = source;
            BitmapDecoder decoder = Decoder(source);
            if (!(decoder is GifBitmapDecoder) || decoder.Frames.Count < 2)
                return;

            var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = GetRepeatBehavior(image) };
            TimeSpan time = TimeSpan.Zero;
            foreach (BitmapFrame frame in decoder.Frames)
            {
                animation.KeyFrames.Add(new DiscreteObjectKeyFrame(frame, KeyTime.FromTimeSpan(time)));
                // The GIF delay is in hundredths of a second; 0 or none plays at 10 frames a second.
                object delay = (frame.Metadata as BitmapMetadata)?.GetQuery("/grctlext/Delay");
                time += TimeSpan.FromMilliseconds(delay is ushort hundredths && hundredths > 0 ? hundredths * 10 : 100);
            }
            animation.Duration = time;
            image.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// An image from XAML is a decoded frame; one made in code is a BitmapImage, decoded here from its
        /// URI (relative ones name the application's resources).
        /// </summary>
        static BitmapDecoder Decoder(ImageSource source)
        {
            if (source is BitmapFrame frame)
                return frame.Decoder;
            if (source is BitmapImage bitmap && bitmap.UriSource != null)
            {
                Uri uri = bitmap.UriSource.IsAbsoluteUri ? bitmap.UriSource : new Uri(new Uri("pack://application:,,,/"), bitmap.UriSource);
                return BitmapDecoder.Create(uri, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }
            return null;
        }
    }
}
