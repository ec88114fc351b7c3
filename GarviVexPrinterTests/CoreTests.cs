/*
 * Tests the shared core. The receipt validator must accept a mixed receipt and refuse each
 * malformed one with an exact message, and the label decoder must decode, rotate and fit a tiny
 * raster and refuse bad ones. Frames must round-trip a value and refuse bad lengths. JournalTests
 * drives ReceiptJournal in a fresh temporary folder to show that a job id prints once, that a
 * conflicting reuse is refused, and that a failed or interrupted write is reported as uncertain.
 */
using GarviVex.Printer.Core;

namespace GarviVex.Printer.Tests;

public sealed class CoreTests
{
    /// <summary>
    /// Spaces only group bytes for reading and are removed before parsing.
    /// </summary>
    static byte[] Hex(string hex) => Convert.FromHexString(hex.Replace(" ", ""));
    /// <summary>
    /// Every valid label input ends with this; without it, decoding fails with
    /// INVALID_LABEL_RASTER.
    /// </summary>
    const string LabelEnd = "0A0A0A0A0A0A0A0A 1D564100";

    [Fact]
    public void ReceiptWithTextAlignmentQrRasterAndCutIsAccepted() =>
        EscPosReceipt.Validate(Hex("1B40 1B6101 48690A 1D286B0500 3150304142 1D286B0300 315130 1D7630000100010080 1D564100"));

    /// <summary>
    /// Each row is one malformed receipt and the exact message Validate must throw.
    /// </summary>
    [Theory]
    [InlineData("1B", "Invalid receipt framing")]
    [InlineData("1B40 1D564100 41", "Data after cut")]
    [InlineData("1B40 1B7400", "Unsupported ESC command")]
    [InlineData("1B40 1D564200", "Unsupported cutter mode")]
    [InlineData("1B40 1D76300069000100", "Raster dimensions exceeded")]
    [InlineData("1B40 1D76300001000200FF", "Truncated raster")]
    [InlineData("1B40 1D286B0200 3151", "Invalid QR length")]
    [InlineData("1B40 1D286B0300 315A30", "Unsupported QR operation")]
    [InlineData("1B40 1D21", "Unsupported GS command")]
    [InlineData("1B40 07", "Unsupported control byte")]
    [InlineData("1B40 1B", "Truncated command")]
    public void ReceiptFaultsAreRefused(string hex, string error) =>
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => EscPosReceipt.Validate(Hex(hex))).Message);

    [Fact]
    public void LabelRasterDecodesRotatesAndFits()
    {
        // One strip, two bytes (16 dots) wide and two rows high, with only the top-left dot set.
        var raster = DriverLabelRaster.Decode(Hex("1B40 1D76300002000200 80000000 " + LabelEnd));
        Assert.Equal((16, 2), (raster.Width, raster.Height));
        // Each row of the 16-dot width is stored in 4 bytes, two data bytes padded with zeros, so
        // two rows take 8 bytes.
        Assert.Equal(Hex("80000000 00000000"), raster.Bits);
        // The top row becomes the right-hand column.
        var rotated = raster.RotateClockwise();
        // The top-left dot lands in the second bit of the first byte, 0x40, which in a 2-dot-wide
        // image is the right-hand column of the top row.
        Assert.Equal((2, 16, (byte)0x40), (rotated.Width, rotated.Height, rotated.Bits[0]));
        var roomy = raster.Fit(1000, 1000, 203, 203);
        // With 1000 by 1000 dots of room, the label keeps its 16 by 2 dot size.
        Assert.Equal((16, 2), (roomy.DotWidth, roomy.DotHeight));
        // A page only four dots wide takes the label turned.
        var (bitmap, dotWidth, dotHeight) = raster.Fit(4, 100, 203, 203);
        // Sixteen dots do not fit in a width of four, so the rotation, 2 wide and 16 tall, is
        // used.
        Assert.Equal((2, 2, 16), (bitmap.Width, dotWidth, dotHeight));
    }

    [Theory]
    [InlineData("1B40 1D76300002000200 80000000", "INVALID_LABEL_RASTER")]
    [InlineData("1B40 41 " + LabelEnd, "INVALID_LABEL_STRIP")]
    [InlineData("1B40 1D76300001000100 80 1D76300002000100 8000 " + LabelEnd, "INVALID_LABEL_DIMENSIONS")]
    [InlineData("1B40 " + LabelEnd, "EMPTY_LABEL")]
    public void LabelFaultsAreRefused(string hex, string error) =>
        Assert.Equal(error, Assert.Throws<InvalidDataException>(() => DriverLabelRaster.Decode(Hex(hex))).Message);

    [Fact]
    public void TallLabelAndEmptyMediaAreRefused()
    {
        // 251 identical strips, each carrying 128 zero data bytes, stack past the decoder's height
        // limit.
        var strips = string.Concat(Enumerable.Repeat("1D76300001008000" + new string('0', 256), 251));
        Assert.Equal("LABEL_TOO_TALL", Assert.Throws<InvalidDataException>(() => DriverLabelRaster.Decode(Hex("1B40" + strips + LabelEnd))).Message);
        // A page of zero width refuses even a one-row label.
        Assert.Equal("INVALID_LABEL_MEDIA", Assert.Throws<InvalidDataException>(() => new DriverLabelRaster(8, 1, [0, 0, 0, 0]).Fit(0, 100, 203, 203)).Message);
    }

    [Fact]
    public async Task FrameRoundTripsAndRefusesABadLength()
    {
        using var stream = new MemoryStream();
        await Frames.Write(stream, new { Queue = "Receipt", Count = 2 }, CancellationToken.None);
        stream.Position = 0;
        var frame = await Frames.Read(stream, CancellationToken.None);
        // The names written as Queue and Count come back in camelCase, so Write uses web naming.
        Assert.Equal(("Receipt", 2), (frame.GetProperty("queue").GetString(), frame.GetProperty("count").GetInt32()));
        // Each stream holds only a 4-byte length prefix. A declared length of 1 is refused with
        // the same message as one past MaxFrame.
        foreach (var length in new[] { 1, Frames.MaxFrame + 1 })
            Assert.Equal("FRAME_TOO_LARGE", (await Assert.ThrowsAsync<InvalidDataException>(() => Frames.Read(new MemoryStream(BitConverter.GetBytes(length)), CancellationToken.None))).Message);
    }
}

/// <summary>
/// Each test gets its own temporary folder, which Dispose deletes with everything in it.
/// </summary>
public sealed class JournalTests : IDisposable
{
    static readonly byte[] Receipt = [0x1B, 0x40, 0x41, 0x1D, 0x56, 0x41, 0x00];
    readonly string directory = Path.Combine(Path.GetTempPath(), "journal-" + Guid.NewGuid());
    public void Dispose() => Directory.Delete(directory, true);
    /// <summary>
    /// A deadline a minute ahead keeps these jobs from expiring during the test.
    /// </summary>
    static DateTimeOffset Soon => DateTimeOffset.UtcNow.AddMinutes(1);

    [Fact]
    public async Task PrintsOnceReplaysTheResultAndRefusesAConflictingJob()
    {
        var journal = new ReceiptJournal(directory); var id = Guid.NewGuid(); var writes = 0;
        Task Write() { writes++; return Task.CompletedTask; }
        Assert.Equal(new JobResult("spool_accepted"), await journal.Execute(id, Receipt, "direct:Receipt", Soon, Write));
        Assert.Equal(new JobResult("spool_accepted"), await journal.Execute(id, Receipt, "direct:Receipt", Soon, Write));
        // The replay returned the stored result without calling Write again.
        Assert.Equal(1, writes);
        // Reusing the id with a different description is refused.
        Assert.Equal("JOB_ID_CONFLICT", (await Assert.ThrowsAsync<InvalidDataException>(() => journal.Execute(id, Receipt, "direct:Other", Soon, Write))).Message);
    }

    [Fact]
    public async Task CrashOrFailureDuringTheWriteIsUncertain()
    {
        // Each job's entry is a file named after its id with a .json extension, inside the journal
        // folder.
        var journal = new ReceiptJournal(directory); var id = Guid.NewGuid(); var file = Path.Combine(directory, id + ".json"); var started = "";
        // The write fails; the entry as it stood during the write is kept, as a crash would leave it.
        var failed = await journal.Execute(id, Receipt, "direct:Receipt", Soon, () => { started = File.ReadAllText(file); throw new IOException("PAPER_OUT"); });
        Assert.Equal(new JobResult("unknown", "SPOOL_RESULT_UNCERTAIN"), failed);
        // Putting the mid-write entry back mimics a process that died during the write.
        File.WriteAllText(file, started);
        // Rerunning the id reports the earlier attempt as uncertain instead of accepting it as a
        // new job.
        Assert.Equal(new JobResult("unknown", "PREVIOUS_EXECUTION_UNCERTAIN"), await journal.Execute(id, Receipt, "direct:Receipt", Soon, () => Task.CompletedTask));
    }

    /// <summary>
    /// A deadline already one second past is refused.
    /// </summary>
    [Fact]
    public async Task ExpiredDeadlineIsRefused() =>
        Assert.Equal("JOB_EXPIRED_OR_INVALID_DEADLINE", (await Assert.ThrowsAsync<InvalidDataException>(() => new ReceiptJournal(directory).Execute(Guid.NewGuid(), Receipt, "direct:Receipt", DateTimeOffset.UtcNow.AddSeconds(-1), () => Task.CompletedTask))).Message);
}
