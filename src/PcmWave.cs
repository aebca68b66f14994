using System.IO;

namespace JakSurvivor;

/// <summary>Reads a RIFF/WAVE payload of 16-bit PCM into float samples in [-1, 1), interleaved by channel.</summary>
internal static class PcmWave
{
    internal static float[] Decode(byte[] data, out int channels, out int rate)
    {
        if (data == null || data.Length < 12 || Tag(data, 0) != "RIFF" || Tag(data, 8) != "WAVE") throw new InvalidDataException("Not a RIFF/WAVE payload.");
        channels = 0; rate = 0;
        // Chunks follow the 12-byte header, each padded to an even length; unknown ones are skipped.
        for (int at = 12; at + 8 <= data.Length;)
        {
            string id = Tag(data, at); int size = Int32(data, at + 4), body = at + 8;
            if (size < 0 || body + size > data.Length) throw new InvalidDataException("Truncated " + id.Trim() + " chunk.");
            if (id == "fmt ")
            {
                if (size < 16) throw new InvalidDataException("Short fmt chunk.");
                int format = UInt16(data, body), bits = UInt16(data, body + 14);
                // WAVE_FORMAT_EXTENSIBLE names its real format in the first two bytes of the subformat GUID.
                if (format == 0xFFFE && size >= 26) format = UInt16(data, body + 24);
                channels = UInt16(data, body + 2); rate = Int32(data, body + 4);
                if (format != 1 || bits != 16 || channels < 1) throw new InvalidDataException("Expected 16-bit PCM, got format " + format + " with " + bits + " bits.");
            }
            else if (id == "data")
            {
                if (channels < 1) throw new InvalidDataException("PCM data before its fmt chunk.");
                // A trailing partial frame is dropped.
                float[] samples = new float[size / (2 * channels) * channels];
                for (int i = 0; i < samples.Length; i++) samples[i] = (short)(data[body + 2 * i] | data[body + 2 * i + 1] << 8) / 32768f;
                return samples;
            }
            at = body + size + (size & 1);
        }
        throw new InvalidDataException("No PCM data chunk.");
    }

    private static string Tag(byte[] data, int at) => new string(new[] { (char)data[at], (char)data[at + 1], (char)data[at + 2], (char)data[at + 3] });
    private static int UInt16(byte[] data, int at) => data[at] | data[at + 1] << 8;
    private static int Int32(byte[] data, int at) => data[at] | data[at + 1] << 8 | data[at + 2] << 16 | data[at + 3] << 24;
}
