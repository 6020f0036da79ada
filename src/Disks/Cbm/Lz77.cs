using System;
using System.Collections.Generic;

namespace DiskAnalyzer.Disks.Cbm;

/// <summary>
/// Lempel-Ziv 77, as far as an NBZ image needs it.
/// </summary>
/// <remarks>
/// The first byte is the token. Every other byte comes out as it is, except the token: the token then 0 is the
/// token byte itself, and the token then two numbers is a copy of that many bytes from that far back in what has
/// already come out.
/// </remarks>
public static class Lz77 {
    // The shortest a copy is worth: 4 bytes of what has already come out.
    private const int MinMatch = 4;
    /// <summary>
    /// At most 65,536 bytes back, which is always at least 1 since a copy starts from an earlier
    /// place.
    /// </summary>
    private const int Window = 65536; // how far back a copy can reach.
    private const int MaxChain = 64; // how long the list of earlier places with the same 4 bytes is followed, on each byte.

    /// <summary>The bytes an NBZ is made of, back into what they came from.</summary>
    /// 
    /// <returns>The data.</returns>
    /// 
    /// <param name="packed">The token byte, then the packed stream.</param>
    public static byte[] Unpack(ReadOnlySpan<byte> packed) {
        // Empty input has no token and gives no bytes.
        if (packed.Length == 0) return [];
        var token = packed[0];
        var output = new List<byte>(packed.Length * 4);
        var i = 1;
        while (i < packed.Length) {
            var b = packed[i++];
            if (b != token) { output.Add(b); continue; }
            // A token as the last byte starts an escape or a copy that never comes.
            if (i >= packed.Length) throw new DiskFormatException("the NBZ ends inside a copy");
            if (packed[i] == 0) { output.Add(token); i++; continue; } // the token then 0 is the token byte itself

            // A copy: how many bytes, then how far back.
            var length = Number(packed, ref i);
            var distance = Number(packed, ref i);
            // The length is not checked. A distance shorter than the length copies bytes this copy
            // has just added, so distance 1 and length 5 repeat the last byte five times.
            if (distance <= 0 || distance > output.Count) throw new DiskFormatException($"the NBZ copies from {distance:N0} bytes back at byte {output.Count:N0}");
            var from = output.Count - distance;
            for (var k = 0; k < length; k++) output.Add(output[from + k]);
        }
        return [.. output];
    }

    private static int Number(ReadOnlySpan<byte> packed, ref int i) {
        // Held in a long so a number too big for an int is caught before it wraps. The check after
        // every byte keeps it under 2^38.
        long value = 0;
        byte b;
        do {
            if (i >= packed.Length) throw new DiskFormatException("the NBZ ends inside a copy");
            b = packed[i++];
            value = value << 7 | (uint)(b & 127);
            if (value > int.MaxValue) throw new DiskFormatException("the NBZ gives a copy too long to be one");
        } while ((b & 128) != 0);
        return (int)value;
    }

    /// <summary>The data packed down.</summary>
    /// 
    /// <returns>The token byte, then the packed stream.</returns>
    /// 
    /// <param name="data">The data.</param>
    /// <remarks>
    /// The token is the byte the data holds least often, the lowest of them on a tie. At each place the longest
    /// copy found is taken when it is at least 4 bytes long; otherwise the byte is written as it is.
    /// </remarks>
    public static byte[] Pack(ReadOnlySpan<byte> data) {
        var counts = new int[256];
        foreach (var b in data) counts[b]++;
        byte token = 0;
        // The strict < keeps the lowest byte on a tie. A byte the data never holds has count 0, so
        // no escape is ever written.
        for (var b = 1; b < 256; b++) if (counts[b] < counts[token]) token = (byte)b;

        var output = new List<byte>(data.Length / 2 + 16) { token };
        var places = new Dictionary<int, int>(); // 4 bytes to the latest place they start at
        var next = new int[data.Length]; // that place's earlier one, the chain
        var at = 0;
        while (at < data.Length) {
            var best = 0;
            var bestDistance = 0;
            if (at + MinMatch <= data.Length) {
                var key = Key(data, at);
                var link = places.TryGetValue(key, out var first) ? first : -1;
                var tried = 0;
                // The chain runs newest first, so once a place is beyond the window every later
                // one is too.
                while (link >= 0 && at - link <= Window && tried < MaxChain) {
                    var distance = at - link;
                    // A copy never reaches past `at` or the end of the data, so it never overlaps
                    // what it writes.
                    var longest = Math.Min(distance, data.Length - at);
                    var length = 0;
                    while (length < longest && data[link + length] == data[at + length]) length++;
                    // Strict > keeps the nearest of equal lengths, whose distance takes the fewest
                    // bytes.
                    if (length > best) { best = length; bestDistance = distance; }
                    tried++;
                    link = next[link];
                }
            }

            var consumed = best >= MinMatch ? best : 1;
            // A literal token needs the 0 after it, or Unpack would take it for a copy.
            if (best >= MinMatch) { output.Add(token); Write(output, best); Write(output, bestDistance); }
            else { output.Add(data[at]); if (data[at] == token) output.Add(0); }

            // Every place is filed under the 4 bytes it starts, whether it was copied from or not.
            for (var filed = 0; filed < consumed; filed++) {
                // The last three places can't start four bytes, so they are never filed.
                if (at + MinMatch <= data.Length) {
                    var key = Key(data, at);
                    next[at] = places.TryGetValue(key, out var earlier) ? earlier : -1;
                    places[key] = at;
                }
                at++;
            }
        }
        return [.. output];
    }

    /// <summary>
    /// Four bytes into 32 bits, low first, so equal keys mean equal bytes.
    /// </summary>
    private static int Key(ReadOnlySpan<byte> d, int i) => d[i] | d[i + 1] << 8 | d[i + 2] << 16 | d[i + 3] << 24;

    // A number, 7 bits a byte, the highest first, with the top bit on while another byte follows.
    private static void Write(List<byte> output, int value) {
        // One byte for every 7 bits. 300 is two: 0x82 0x2C.
        var bytes = 1;
        while (value >> 7 * bytes != 0) bytes++;
        for (var i = bytes - 1; i >= 0; i--) output.Add((byte)(value >> 7 * i & 0x7f | (i > 0 ? 0x80 : 0x00)));
    }
}
