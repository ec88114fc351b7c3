using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using GarviVex.Printer.Core;

namespace GarviVex.Printer.Service;

/// <summary>
/// Prints a label raster through the queue's own driver, as one page scaled to its printable
/// area.
/// </summary>
internal static class WindowsLabelPrinter
{
    public static void Write(string queue, byte[] bytes, DateTimeOffset expiresAt, PrintController? controller)
    {
        var raster = DriverLabelRaster.Decode(bytes);
        if (expiresAt <= DateTimeOffset.UtcNow) throw new TimeoutException("JOB_EXPIRED");
        using var document = new PrintDocument { PrintController = controller ?? new StandardPrintController() };
        document.PrinterSettings.PrinterName = queue;
        document.PrintPage += (_, e) =>
        {
            var g = e.Graphics!; var area = e.PageSettings.PrintableArea;
            // PrintableArea is in hundredths of an inch; Fit works in the device's dots.
            var (bitmap, dotWidth, dotHeight) = raster.Fit((int)(area.Width * g.DpiX / 100), (int)(area.Height * g.DpiY / 100), (int)g.DpiX, (int)g.DpiY);
            using var image = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format1bppIndexed);
            var palette = image.Palette; palette.Entries[0] = Color.White; palette.Entries[1] = Color.Black; image.Palette = palette;
            // The raster's rows already use the 4-byte stride of a 1bpp bitmap, so they copy as one block.
            var data = image.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            try { System.Runtime.InteropServices.Marshal.Copy(bitmap.Bits, 0, data.Scan0, bitmap.Bits.Length); } finally { image.UnlockBits(data); }
            g.PageUnit = GraphicsUnit.Pixel; g.InterpolationMode = InterpolationMode.NearestNeighbor; g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(image, new Rectangle(0, 0, dotWidth, dotHeight));
            e.HasMorePages = false;
        };
        document.Print();
    }
}
