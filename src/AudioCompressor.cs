using NAudio.MediaFoundation;
using NAudio.Wave;

namespace PeltaFen;

/// <summary>把錄好的 WAV 壓成 AAC（MP4 容器），上傳量小很多；任何失敗都回傳 null，改送 WAV。</summary>
internal static class AudioCompressor
{
    public static byte[]? TryToAac(byte[] wav)
    {
        try
        {
            // Media Foundation exists only on Windows; elsewhere the encoder throws and the WAV is
            // sent instead.
            using var reader = new WaveFileReader(new MemoryStream(wav));
            using var output = new MemoryStream();
            MediaFoundationEncoder.EncodeToAac(reader, output, 32000);
            return output.ToArray();
        }
        catch { return null; }
    }
}
