/*
 * Checks AudioCombiner.Combine on silent WAV streams built in memory. Two mono 16-bit 22050 Hz
 * parts of 22050 and 11025 frames join into one 1.5 s stream of that format. A list that adds an
 * 8000 Hz part and three junk bytes keeps only the first second when skipping is on, and throws
 * InvalidDataException when it is off.
 */
using LicenseManager3.Logic;
using LicenseManager3.Logic.Infrastructure;
using NAudio.Wave;
using Xunit;

namespace Program.Tests;

public class AudioCombinerTests
{
    private static MemoryStream Wav(WaveFormat format, int frames)
    {
        var wav = new MemoryStream();
        using (var writer = new WaveFileWriter(wav, format))
        {
            // Frames times BlockAlign, which is 2 bytes for mono 16-bit, gives that many silent
            // samples.
            writer.Write(new byte[frames * format.BlockAlign]);
        }
        wav.Position = 0;
        return wav;
    }

    [Fact]
    public void Joins_the_sentences_into_one_wav_of_their_format()
    {
        var format = new WaveFormat(22050, 16, 1);

        var joined = AudioCombiner.Combine(new List<MemoryStream> { Wav(format, 22050), Wav(format, 11025) }, LogManager.Instance, true);

        using var reader = new WaveFileReader(joined);
        Assert.Equal(format, reader.WaveFormat);
        Assert.Equal(TimeSpan.FromSeconds(1.5), reader.TotalTime);
    }

    [Fact]
    public void A_part_of_another_format_is_left_out_or_fails_the_whole()
    {
        var format = new WaveFormat(22050, 16, 1);
        List<MemoryStream> Parts() => new() { Wav(format, 22050), Wav(new WaveFormat(8000, 16, 1), 8000), new MemoryStream(new byte[] { 1, 2, 3 }) };

        using var reader = new WaveFileReader(AudioCombiner.Combine(Parts(), LogManager.Instance, true));
        Assert.Equal(TimeSpan.FromSeconds(1), reader.TotalTime);

        // The 8000 Hz part comes second, so with skipping off the format check throws before the
        // junk part is read.
        Assert.Throws<InvalidDataException>(() => AudioCombiner.Combine(Parts(), LogManager.Instance, false));
    }
}
