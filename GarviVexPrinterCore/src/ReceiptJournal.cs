/*
 * Records each receipt job in a JSON file named by its id, once before and once after calling the
 * supplied write delegate, so a repeated id returns the stored outcome instead of writing again. A
 * repeated id with a different intent or receipt is rejected. One semaphore serializes all calls
 * on an instance, so the existence check, cleanup and file writes never interleave.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarviVex.Printer.Core;

public sealed record JobResult(string Outcome, string? Error = null);
public sealed record JournalEntry(string Hash, string State, JobResult? Result);

public sealed class ReceiptJournal(string directory)
{
    readonly SemaphoreSlim gate = new(1, 1);

    public async Task<JobResult> Execute(Guid id, byte[] receipt, string intent, DateTimeOffset expiresAt, Func<Task> write, CancellationToken cancellationToken = default)
    {
        EscPosReceipt.Validate(receipt);
        // The hash covers the intent and then the receipt, so the same bytes sent with another
        // intent count as different content.
        var hash = Convert.ToHexStringLower(SHA256.HashData([.. Encoding.UTF8.GetBytes(intent), .. receipt]));
        await gate.WaitAsync(cancellationToken);
        try
        {
            Directory.CreateDirectory(directory);
            var file = Path.Combine(directory, id.ToString("D") + ".json");
            if (File.Exists(file))
            {
                JournalEntry? e;
                try { e = JsonSerializer.Deserialize<JournalEntry>(await File.ReadAllTextAsync(file, cancellationToken)); }
                catch (JsonException) { return new JobResult("unknown", "JOURNAL_CORRUPT"); }
                if (e?.Hash != hash) throw new InvalidDataException("JOB_ID_CONFLICT");
                // A "started" entry with no result means an earlier call stopped between its two
                // writes. That outcome is reported as uncertain, and the job is not printed again.
                return e.Result ?? new JobResult("unknown", "PREVIOUS_EXECUTION_UNCERTAIN");
            }
            // The deadline is checked only for new jobs. It must be in the future and no more than
            // five minutes ahead.
            if (expiresAt <= DateTimeOffset.UtcNow || expiresAt > DateTimeOffset.UtcNow.AddMinutes(5))
                throw new InvalidDataException("JOB_EXPIRED_OR_INVALID_DEADLINE");
            foreach (var old in Directory.EnumerateFiles(directory, "*.json").Take(10_000))
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-1)) File.Delete(old);
            // Deletes up to 10,000 .json entries older than a day first. This count then includes
            // every file in the directory, .tmp files too.
            if (Directory.EnumerateFiles(directory).Take(10_001).Count() >= 10_000)
                throw new IOException("JOURNAL_FULL");
            WriteDurable(file, new JournalEntry(hash, "started", null), true);
            JobResult result;
            try { await write(); result = new("spool_accepted"); }
            catch { result = new("unknown", "SPOOL_RESULT_UNCERTAIN"); }
            WriteDurable(file, new JournalEntry(hash, "finished", result), false);
            return result;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Creates a new file directly with CreateNew, so it fails if the file exists. An update is
    /// written to file.tmp and then moved over the target. Write-through and Flush(true) push the
    /// bytes to disk before the method returns.
    /// </summary>
    public static void WriteDurable<T>(string file, T value, bool create)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        var target = create ? file : file + ".tmp";
        using (var s = new FileStream(target, create ? FileMode.CreateNew : FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            s.Write(bytes);
            s.Flush(true);
        }
        if (!create) File.Move(target, file, true);
    }
}
