/*
 * STAND-IN for the AnimatedImage.Avalonia package, which no registry here serves. It holds only
 * the members the launcher calls: the ImageBehavior.AnimatedSource attached property on Image and
 * AnimatedImageSourceStream. The stream is decoded with SkiaSharp's SKCodec when it is wrapped, so
 * data that is no image throws there. Setting the property shows the first frame in the Image; an
 * image with several frames (GIF, WebP) then advances on a timer by each frame's duration.
 * Clearing the property stops the timer.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using SkiaSharp;

namespace AnimatedImage.Avalonia;

public sealed class AnimatedImageSourceStream
{
    internal readonly List<(Bitmap Frame, TimeSpan Duration)> Frames = [];

    public AnimatedImageSourceStream(Stream stream)
    {
        // The bytes are copied, so the caller keeps its stream and may rewind it later.
        using var data = SKData.Create(stream);
        using var codec = (data is null ? null : SKCodec.Create(data))
            ?? throw new InvalidDataException("Не удалось декодировать изображение.");
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var frameInfo = codec.FrameInfo;
        var count = Math.Max(1, frameInfo.Length);
        var decoded = new SKBitmap[count];
        try
        {
            for (var i = 0; i < count; i++)
            {
                decoded[i] = new SKBitmap(info);
                // A frame drawn over an earlier one starts from a copy of that frame.
                var prior = i < frameInfo.Length ? frameInfo[i].RequiredFrame : -1;
                if (prior >= 0)
                    decoded[prior].CopyTo(decoded[i]);
                var result = codec.GetPixels(info, decoded[i].GetPixels(), new SKCodecOptions(i, prior));
                if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                    throw new InvalidDataException("Не удалось декодировать изображение: " + result);
                using var image = SKImage.FromBitmap(decoded[i]);
                using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                var ms = i < frameInfo.Length ? frameInfo[i].Duration : 0;
                // Browsers show frames with no or a tiny duration for 100 ms.
                Frames.Add((new Bitmap(png.AsStream()), TimeSpan.FromMilliseconds(ms <= 10 ? 100 : ms)));
            }
        }
        finally
        {
            foreach (var bitmap in decoded)
                bitmap?.Dispose();
        }
    }
}

public static class ImageBehavior
{
    public static readonly AttachedProperty<AnimatedImageSourceStream?> AnimatedSourceProperty =
        AvaloniaProperty.RegisterAttached<Image, AnimatedImageSourceStream?>("AnimatedSource", typeof(ImageBehavior));

    private static readonly ConditionalWeakTable<Image, DispatcherTimer> Timers = new();

    static ImageBehavior()
    {
        AnimatedSourceProperty.Changed.AddClassHandler<Image>((image, e) => Show(image, e.NewValue as AnimatedImageSourceStream));
    }

    private static void Show(Image image, AnimatedImageSourceStream? source)
    {
        if (Timers.TryGetValue(image, out var old))
        {
            old.Stop();
            Timers.Remove(image);
        }
        if (source is null)
            return;

        var frames = source.Frames;
        image.Source = frames[0].Frame;
        if (frames.Count < 2)
            return;

        var index = 0;
        var timer = new DispatcherTimer { Interval = frames[0].Duration };
        timer.Tick += (_, _) =>
        {
            index = (index + 1) % frames.Count;
            image.Source = frames[index].Frame;
            timer.Interval = frames[index].Duration;
        };
        Timers.Add(image, timer);
        timer.Start();
    }
}
