/*
 * Parses a raster print job into a 1-bit bitmap whose rows are padded to 4-byte boundaries, can
 * turn that bitmap a quarter turn clockwise, and picks the orientation and dot size that best fit
 * a page. Decode builds the rows strip by strip, and Fit calls RotateClockwise when turning gives
 * a larger scale, then returns the bitmap with its target size in device dots.
 */
namespace GarviVex.Printer.Core;

public sealed record DriverLabelRaster(int Width, int Height, byte[] Bits)
{
    /// <summary>
    /// Gives the row length in bytes, rounded up to a multiple of 4 bytes (32 pixels). For example,
    /// width 100 gives (131 / 32) * 4 = 16.
    /// </summary>
    static int Stride(int width) => checked(((width + 31) / 32) * 4);

    public static DriverLabelRaster Decode(ReadOnlySpan<byte> input)
    {
        ReadOnlySpan<byte> start = [0x1B, 0x40];
        ReadOnlySpan<byte> end = [0x0A, 0x0A, 0x0A, 0x0A, 0x0A, 0x0A, 0x0A, 0x0A, 0x1D, 0x56, 0x41, 0x00];
        if (input.Length > EscPosReceipt.MaxBytes || !input.StartsWith(start) || !input.EndsWith(end))
            throw new InvalidDataException("INVALID_LABEL_RASTER");
        // Takes the bytes between the start prefix and the end suffix. The suffix ends with the
        // same cut command that EscPosReceipt accepts.
        var remaining = input[start.Length..^end.Length];
        using var data = new MemoryStream();
        var width = 0; var height = 0;
        while (!remaining.IsEmpty)
        {
            ReadOnlySpan<byte> header = [0x1D, 0x76, 0x30, 0x00];
            if (remaining.Length < 8 || !remaining.StartsWith(header)) throw new InvalidDataException("INVALID_LABEL_STRIP");
            var widthBytes = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(remaining[4..]);
            var strip = System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(remaining[6..]);
            // Every strip must have the width of the first one. The strip's payload of widthBytes
            // * strip bytes must fit after its 8-byte header.
            if (widthBytes < 1 || widthBytes > 72 || strip < 1 || strip > 128 || remaining.Length - 8 < widthBytes * strip || (width != 0 && width != widthBytes * 8)) throw new InvalidDataException("INVALID_LABEL_DIMENSIONS");
            width = widthBytes * 8; height += strip;
            if (height > 32_000) throw new InvalidDataException("LABEL_TOO_TALL");
            remaining = remaining[8..];
            // Copies each source row and pads it with zeros to the stride. For example, widthBytes
            // 13 gives width 104 and stride 16, so each row gets 3 zero bytes.
            for (var y = 0; y < strip; y++) { data.Write(remaining[..widthBytes]); for (var x = widthBytes; x < Stride(width); x++) data.WriteByte(0); remaining = remaining[widthBytes..]; }
        }
        if (height == 0) throw new InvalidDataException("EMPTY_LABEL");
        return new DriverLabelRaster(width, height, data.ToArray());
    }

    public DriverLabelRaster RotateClockwise()
    {
        var oldStride = Stride(Width); var newStride = Stride(Height);
        // The rotated image is Height pixels wide and Width rows tall, so its rows use the stride
        // of the old height.
        var output = new byte[newStride * Width];
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if ((Bits[y * oldStride + x / 8] & (0x80 >> x % 8)) != 0)
                {
                    // Source row y becomes column Height - 1 - y, so the top row lands at the
                    // right edge.
                    var nx = Height - y - 1;
                    output[x * newStride + nx / 8] |= (byte)(0x80 >> nx % 8);
                }
        return new DriverLabelRaster(Height, Width, output);
    }

    public (DriverLabelRaster Bitmap, int DotWidth, int DotHeight) Fit(int pageWidth, int pageHeight, int dpiX, int dpiY)
    {
        if (pageWidth <= 0 || pageHeight <= 0 || dpiX <= 0 || dpiY <= 0) throw new InvalidDataException("INVALID_LABEL_MEDIA");
        // Gives the scale in inches per source pixel, taking the smaller of the width and height
        // ratios so both sides fit on the page. The scale is capped at 1/203, so the image is
        // never drawn larger than 203 pixels per inch.
        double FitScale(int w, int h) => Math.Min(1.0 / 203, Math.Min((double)pageWidth / dpiX / w, (double)pageHeight / dpiY / h));
        // Rotates only when the swapped orientation gives a strictly larger scale. On a tie, the
        // original orientation is kept.
        var source = FitScale(Height, Width) > FitScale(Width, Height) ? RotateClockwise() : this;
        var scale = FitScale(source.Width, source.Height);
        return (source,
            Math.Clamp((int)Math.Round(source.Width * scale * dpiX), 1, pageWidth),
            Math.Clamp((int)Math.Round(source.Height * scale * dpiY), 1, pageHeight));
    }
}
