// STAND-IN for the WpfAnimatedGif package (ImageBehavior), which no package registry serves.
// Written for this project from its callers (src/Windows Views/TerminalView.xaml.cs,
// Controls/RainwireMenu.Input.cs); it is not the package. It holds only what they call:
// SetAnimatedSource plays a GIF's frames on an Image (GifBitmapDecoder frames composed onto the
// logical screen with their offsets and disposal methods, each shown for its own delay, as a
// key-frame animation of Image.Source); SetRepeatBehavior sets how often that animation runs.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace WpfAnimatedGif;

public static class ImageBehavior
{
    private static readonly DependencyProperty RepeatProperty = DependencyProperty.RegisterAttached(
        "Repeat", typeof(RepeatBehavior?), typeof(ImageBehavior), new PropertyMetadata(null));

    /// <summary>How often the next animated source plays; without it the GIF's own loop count rules.</summary>
    public static void SetRepeatBehavior(Image image, RepeatBehavior value) => image.SetValue(RepeatProperty, value);

    /// <summary>
    /// Shows <paramref name="source"/> on the image, animated when it is a GIF of more than one
    /// frame; null stops any animation and clears the image.
    /// </summary>
    public static void SetAnimatedSource(Image image, ImageSource? source)
    {
        image.BeginAnimation(Image.SourceProperty, null);
        image.Source = source;
        if (source is not BitmapImage { UriSource: { } uri }) return;

        var decoder = BitmapDecoder.Create(uri, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder is not GifBitmapDecoder || decoder.Frames.Count < 2) return;

        int width = Meta<ushort>(decoder.Metadata, "/logscrdesc/Width", (ushort)decoder.Frames[0].PixelWidth);
        int height = Meta<ushort>(decoder.Metadata, "/logscrdesc/Height", (ushort)decoder.Frames[0].PixelHeight);
        var full = new Rect(0, 0, width, height);

        var anim = new ObjectAnimationUsingKeyFrames();
        BitmapSource? canvas = null; // what the next frame is drawn over
        var at = TimeSpan.Zero;
        foreach (var frame in decoder.Frames)
        {
            var meta = frame.Metadata as BitmapMetadata;
            var rect = new Rect(Meta<ushort>(meta, "/imgdesc/Left", 0), Meta<ushort>(meta, "/imgdesc/Top", 0),
                frame.PixelWidth, frame.PixelHeight);
            var shown = Compose(width, height, dc =>
            {
                if (canvas != null) dc.DrawImage(canvas, full);
                dc.DrawImage(frame, rect);
            });
            anim.KeyFrames.Add(new DiscreteObjectKeyFrame(shown, KeyTime.FromTimeSpan(at)));

            // Delays are in hundredths of a second; the very short ones GIF makers write mean "as fast
            // as usual", which viewers show at a tenth of a second.
            int delay = Meta<ushort>(meta, "/grctlext/Delay", 10);
            at += TimeSpan.FromMilliseconds(delay < 2 ? 100 : delay * 10);

            switch (Meta<byte>(meta, "/grctlext/Disposal", 0))
            {
                case 2: // restore the frame's area to the background (transparent)
                    var keep = new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(rect));
                    canvas = Compose(width, height, dc =>
                    {
                        dc.PushClip(keep);
                        dc.DrawImage(shown, full);
                        dc.Pop();
                    });
                    break;
                case 3: // restore to what was there before the frame: the canvas stays
                    break;
                default:
                    canvas = shown;
                    break;
            }
        }
        anim.Duration = at;
        anim.RepeatBehavior = image.GetValue(RepeatProperty) as RepeatBehavior? ?? LoopCount(decoder);
        image.BeginAnimation(Image.SourceProperty, anim);
    }

    // The NETSCAPE2.0 application extension's loop count: 0 plays forever, n repeats n more times;
    // a GIF without it plays once.
    private static RepeatBehavior LoopCount(BitmapDecoder decoder)
    {
        if (Meta<byte[]?>(decoder.Metadata, "/appext/Data", null) is { Length: >= 4 } data && data[0] >= 3 && data[1] == 1)
        {
            int loops = data[2] | data[3] << 8;
            return loops == 0 ? RepeatBehavior.Forever : new RepeatBehavior(loops + 1);
        }
        return new RepeatBehavior(1);
    }

    private static BitmapSource Compose(int width, int height, Action<DrawingContext> draw)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen()) draw(dc);
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static T Meta<T>(BitmapMetadata? meta, string query, T fallback)
    {
        try
        {
            return meta?.GetQuery(query) is T value ? value : fallback;
        }
        catch (NotSupportedException)
        {
            return fallback;
        }
    }
}
