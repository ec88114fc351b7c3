/*
 * Checks that a receipt byte stream uses only a small allowed set of ESC/POS commands: it must
 * start with ESC @, then hold text, tabs, line breaks and listed commands, and nothing may follow
 * a cut. Validate walks the bytes with one shared cursor that Take, Word and Skip advance, and
 * each of these throws when the data runs out.
 */
namespace GarviVex.Printer.Core;

public static class EscPosReceipt
{
    public const int MaxBytes = 2 * 1024 * 1024;

    public static void Validate(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2 || bytes.Length > MaxBytes || bytes[0] != 0x1b || bytes[1] != 0x40)
            throw new InvalidDataException("Invalid receipt framing");
        var i = 0; var sawCut = false;
        while (i < bytes.Length)
        {
            var b = bytes[i++];
            // This check runs before the byte is classified, so any byte at all after the cut
            // command rejects the receipt.
            if (sawCut) throw new InvalidDataException("Data after cut");
            // Every byte at or above 0x20 passes as text, including bytes above 0x7F.
            if (b is >= 0x20 or 0x09 or 0x0a or 0x0d) continue;
            if (b == 0x1b)
            {
                var t = Take(bytes, ref i);
                if (t == '@') continue;
                var n = Take(bytes, ref i);
                if (t == 't' && n is 17 or 19 or 46) continue;
                // Because && binds tighter than ||, this accepts 'a' with n from 0 to 2, or 'E' or
                // 'M' with n of 0 or 1.
                if (t == 'a' && n <= 2 || t is (byte)'E' or (byte)'M' && n <= 1) continue;
                throw new InvalidDataException("Unsupported ESC command");
            }
            else if (b == 0x1d)
            {
                var t = Take(bytes, ref i);
                if (t == 'V') { if (Take(bytes, ref i) != 'A' || Take(bytes, ref i) != 0) throw new InvalidDataException("Unsupported cutter mode"); sawCut = true; continue; }
                if (t == 'v')
                {
                    if (Take(bytes, ref i) != '0' || Take(bytes, ref i) != 0) throw new InvalidDataException("Unsupported raster mode");
                    var widthBytes = Word(bytes, ref i); var height = Word(bytes, ref i);
                    if (widthBytes is < 1 or > 104 || height is < 1 or > 2048) throw new InvalidDataException("Raster dimensions exceeded");
                    // The image payload is widthBytes * height bytes, at most 104 * 2048. It is
                    // skipped without being inspected.
                    Skip(bytes, ref i, checked(widthBytes * height));
                    continue;
                }
                if (t == '(' && Take(bytes, ref i) == 'k')
                {
                    var length = Word(bytes, ref i);
                    // The length counts the bytes after the two length bytes, and all of them must
                    // be present in the input.
                    if (length is < 3 or > 4096 || i + length > bytes.Length) throw new InvalidDataException("Invalid QR length");
                    var op = bytes.Slice(i, length);
                    // The first function byte must be '1'. 'P' accepts data of any length up to
                    // 4096 as long as its third byte is '0'.
                    if (op[0] == '1' && op[1] switch
                    {
                        (byte)'A' => length == 4 && op[2] == '2' && op[3] == 0,
                        (byte)'C' => length == 3 && op[2] is >= 1 and <= 16,
                        (byte)'E' => length == 3 && op[2] is >= (byte)'0' and <= (byte)'3',
                        (byte)'P' => op[2] == '0',
                        (byte)'Q' => length == 3 && op[2] == '0',
                        _ => false
                    }) { i += length; continue; }
                    throw new InvalidDataException("Unsupported QR operation");
                }
                throw new InvalidDataException("Unsupported GS command");
            }
            throw new InvalidDataException("Unsupported control byte");
        }
    }
    static byte Take(ReadOnlySpan<byte> b, ref int i) => i < b.Length ? b[i++] : throw new InvalidDataException("Truncated command");
    /// <summary>
    /// Reads a little-endian 16-bit value. For example, the bytes 0x10 0x01 give 272.
    /// </summary>
    static int Word(ReadOnlySpan<byte> b, ref int i) => Take(b, ref i) | Take(b, ref i) << 8;
    static void Skip(ReadOnlySpan<byte> b, ref int i, int count)
    {
        if (count > b.Length - i) throw new InvalidDataException("Truncated raster");
        i += count;
    }
}
