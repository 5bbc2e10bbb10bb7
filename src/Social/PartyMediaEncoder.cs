using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Lanvodex.Social;

/// <summary>
/// Readies pictures for the party chat with WPF imaging (Windows only): a still becomes a JPEG and
/// a run of frames an animated GIF, each scaled and compressed until it fits the party limits.
/// </summary>
public static class PartyMediaEncoder
{
    public static PartyImageUpload EncodeStill(byte[] image, PartyCaptureType type)
    {
        var source = Decode(image);
        // Each size is tried at falling quality before the picture is made smaller.
        for (int side = SocialLimits.PartyImageMaxSide; ; side = side * 3 / 4)
        {
            var frame = Scaled(source, side);
            foreach (var quality in new[] { 90, 75, 60, 45 })
            {
                var encoder = new JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(BitmapFrame.Create(frame));
                var bytes = Save(encoder);
                if (bytes.Length <= SocialLimits.PartyImageMaxJpegBytes)
                    return new PartyImageUpload(bytes, "image/jpeg", frame.PixelWidth, frame.PixelHeight, type);
            }
        }
    }

    public static PartyImageUpload EncodeClip(IReadOnlyList<byte[]> frames)
    {
        var sources = frames.Select(Decode).ToList();
        for (int side = SocialLimits.PartyImageMaxSide; ; side = side * 3 / 4)
        {
            var encoder = new GifBitmapEncoder();
            foreach (var source in sources) encoder.Frames.Add(BitmapFrame.Create(Scaled(source, side)));
            var bytes = Save(encoder);
            if (bytes.Length <= SocialLimits.PartyImageMaxGifBytes)
                return new PartyImageUpload(bytes, "image/gif", encoder.Frames[0].PixelWidth, encoder.Frames[0].PixelHeight, PartyCaptureType.LastScene);
        }
    }

    private static BitmapSource Decode(byte[] image) =>
        BitmapFrame.Create(new MemoryStream(image), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

    /// <summary>The picture with its longest side at most <paramref name="side"/> pixels.</summary>
    private static BitmapSource Scaled(BitmapSource source, int side)
    {
        double scale = (double)side / Math.Max(source.PixelWidth, source.PixelHeight);
        return scale >= 1 ? source : new TransformedBitmap(source, new ScaleTransform(scale, scale));
    }

    private static byte[] Save(BitmapEncoder encoder)
    {
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
