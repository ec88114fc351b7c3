/*
 * Writes a byte array to a named Windows queue as one RAW document of one page, after rechecking
 * the job's deadline. Each winspool call goes through Check, which turns a false result into a
 * Win32Exception carrying the last error. The printer handle is closed in all cases.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GarviVex.Printer.Service;

/// <summary>
/// Sends bytes to a queue unchanged through winspool's RAW datatype, so the driver never renders
/// them.
/// </summary>
internal static class NativePrinter
{
    /// <summary>
    /// Sequential Unicode layout for level-1 document info; a null OutputFile sends the job to the
    /// queue's own port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    sealed class DocInfo { public string DocName = "GarviVex receipt"; public string? OutputFile; public string DataType = "RAW"; }
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool OpenPrinterW(string name, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] static extern int StartDocPrinterW(IntPtr printer, int level, DocInfo info);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool WritePrinter(IntPtr printer, byte[] bytes, int count, out int written);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)] static extern bool ClosePrinter(IntPtr printer);
    static void Check(bool ok) { if (!ok) throw new Win32Exception(Marshal.GetLastPInvokeError()); }

    public static void Write(string queue, byte[] bytes, DateTimeOffset expiresAt)
    {
        // The deadline is checked again here, as the last step before the queue is opened.
        if (expiresAt <= DateTimeOffset.UtcNow) throw new TimeoutException("JOB_EXPIRED");
        Check(OpenPrinterW(queue, out var printer, IntPtr.Zero));
        try
        {
            // StartDocPrinterW returns a job id, or zero on failure, hence the comparison.
            Check(StartDocPrinterW(printer, 1, new DocInfo()) != 0); Check(StartPagePrinter(printer));
            // WritePrinter may take fewer bytes than offered, so the rest is sent until none is left.
            for (var offset = 0; offset < bytes.Length;) { Check(WritePrinter(printer, bytes[offset..], bytes.Length - offset, out var written)); offset += written; }
            // If an earlier step throws, these calls are skipped, but the finally block still
            // closes the handle.
            Check(EndPagePrinter(printer)); Check(EndDocPrinter(printer));
        }
        finally { ClosePrinter(printer); }
    }
}
