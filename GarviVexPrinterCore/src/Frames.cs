/*
 * Reads and writes length-prefixed JSON messages on a stream: a 4-byte little-endian byte count,
 * then that many UTF-8 JSON bytes. Both directions cap the body at MaxFrame.
 */
using System.Buffers.Binary;
using System.Text.Json;

namespace GarviVex.Printer.Core;

public static class Frames
{
    public const int MaxFrame = 2_900_000;

    public static async Task<JsonElement> Read(Stream stream, CancellationToken cancellationToken)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, cancellationToken);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Rejects lengths below 2 as well as oversize ones. This includes negative values from a
        // header whose top bit is set.
        if (length is < 2 or > MaxFrame) throw new InvalidDataException("FRAME_TOO_LARGE");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, cancellationToken);
        return JsonSerializer.Deserialize<JsonElement>(bytes);
    }

    public static async Task Write(Stream stream, object value, CancellationToken cancellationToken)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        if (bytes.Length > MaxFrame) throw new InvalidDataException("FRAME_TOO_LARGE");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, cancellationToken);
        await stream.WriteAsync(bytes, cancellationToken);
        // Flushes after every frame so the peer does not wait on buffered bytes.
        await stream.FlushAsync(cancellationToken);
    }
}
