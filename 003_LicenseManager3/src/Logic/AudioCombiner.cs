using System;
using System.Collections.Generic;
using System.IO;
using LicenseManager3.Logic.Infrastructure;
using NAudio.Wave;

namespace LicenseManager3.Logic
{
    /// <summary>
    /// Joins WAV streams of one format into one WAV stream.
    /// </summary>
    public static class AudioCombiner
    {
        /// <param name="skipUnreadableParts">a part that is not a WAV of the first part's format is logged and left out
        /// instead of failing the whole</param>
        public static MemoryStream Combine(List<MemoryStream> parts, ILogging log, bool skipUnreadableParts)
        {
            var result = new MemoryStream();
            WaveFileWriter writer = null;
            try
            {
                for (int i = 0; i < parts.Count; i++)
                {
                    try
                    {
                        parts[i].Position = 0;
                        using var reader = new WaveFileReader(parts[i]);
                        writer ??= new WaveFileWriter(result, reader.WaveFormat);
                        if (!reader.WaveFormat.Equals(writer.WaveFormat))
                            throw new InvalidDataException($"Part {i} is {reader.WaveFormat}, not {writer.WaveFormat}");

                        reader.CopyTo(writer);
                    }
                    catch (Exception ex) when (skipUnreadableParts && ex is FormatException or InvalidDataException or EndOfStreamException)
                    {
                        log.LogError($"AudioCombiner -> part {i} is left out", ex.Message);
                    }
                }
            }
            finally
            {
                writer?.Dispose();
            }

            result.Position = 0;
            return result;
        }
    }
}
