/*
 * Expands a compressed byte stream in which each control byte selects a back-reference copy, a
 * repeat of the last copy, a one- or two-byte run, or a block of literal bytes; decoding stops at
 * byte 127 or at the end of the input.
 */
using System.Collections.Generic;
using System.IO;

namespace Solderen.Games.Vagrant.Installation;

public static class EndingConversion
{
  public const int FirstIllustration = 6, LastIllustration = 16;

  public static byte[] Decompress (byte[] data)
  {
    var output = new List<byte> (data.Length * 2);
    void Copy (int length, int distance)
    {
      if (distance > output.Count)
        throw new InvalidDataException ("An ending illustration refers before its start.");
      // Copying one byte at a time lets a copy overlap its own output: distance 1 with length 4
      // repeats the last byte four times.
      for (var p = 0; p < length; p++)
        output.Add (output[output.Count - distance]);
    }
    int i = 0, l = 0, d = 0;
    var hasPair = false;
    while (i < data.Length) {
      int c = data[i++];
      if (c == 127)
        break;
      if (c >= 128) {
        if (i >= data.Length)
          throw new InvalidDataException ("An ending illustration is truncated.");
        // Example: 0x9A then 0x05 gives length 1+3=4 and distance 0xA05+1=2566.
        l = ((c >> 4) & 7) + 3;
        d = (((c & 15) << 8) | data[i++]) + 1;
        Copy (l, d);
        hasPair = true;
        continue;
      }
      // Without a preceding pair, 124 falls through and is read as 125 literal bytes.
      if (c == 124 && hasPair) {
        Copy (l, d);
        continue;
      }
      hasPair = false;
      if (c == 125) {
        // The stored count is one less than the run length, so 0 yields one copy.
        var count = data[i] + 1;
        var value = data[i + 1];
        i += 2;
        for (var p = 0; p < count; p++)
          output.Add (value);
        continue;
      }
      if (c == 126) {
        var count = data[i] + 1;
        var first = data[i + 1];
        var second = data[i + 2];
        i += 3;
        for (var p = 0; p < count; p++) {
          output.Add (first);
          output.Add (second);
        }
        continue;
      }
      // Control values 0 to 123 copy the next c+1 bytes unchanged.
      var literal = c + 1;
      if (i + literal > data.Length)
        throw new InvalidDataException ("An ending illustration is truncated.");
      for (var p = 0; p < literal; p++)
        output.Add (data[i + p]);
      i += literal;
    }
    return output.ToArray ();
  }
}
