using LicenseManager3.Logic.Entities;
using LicenseManager3.Logic.Infrastructure;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

namespace LicenseManager3.Logic.Helpers;

/// <summary>
/// Resume-aware downloader for the voice archives.
///
/// Slow or unstable links (ADSL in the field) break long transfers; on a plain
/// HttpWebRequest a stalled connection then hangs forever, because the timeout
/// covers a single Read() call, not the whole stream.  Here the client refuses
/// to block indefinitely (every send and every read has its own stall timeout),
/// and while the partial file is kept the next attempt is asked only for the
/// missing tail via the Range header - the same HTTP feature download managers
/// rely on.  The partial archive is not deleted on a network error; deleting it
/// guarantees the next attempt restarts from zero.
/// </summary>
public static class ResumableDownloader
{
    private const int BUFFER_SIZE = 80 * 1024;

    /// <summary>
    /// HttpClient.Timeout covers the whole transfer including the body, so it is
    /// switched off; this ceiling applies to a single I/O operation only and protects
    /// a link that has gone dead without tearing down the TCP connection.
    /// </summary>
    private static readonly TimeSpan STALL_TIMEOUT = TimeSpan.FromSeconds(60);

    private const string ETAG_FILE_SUFFIX = ".etag";

    private static readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// Downloads <paramref name="url"/> into <paramref name="partialFile"/>.  Resumes
    /// from whatever is already present and recorded under the same entity tag.
    /// </summary>
    /// <param name="progress">bytes received so far, total bytes expected (0 - unknown)</param>
    /// <exception cref="OperationCanceledException">the download was cancelled by the user</exception>
    /// <exception cref="IOException">a recoverable error - the caller should try again</exception>
    public static async Task DownloadAsync(string url, string partialFile, ILogging log, Action<long, long> progress, CancellationToken ct)
    {
        long existingBytes = File.Exists(partialFile) ? new FileInfo(partialFile).Length : 0;
        string etagFile = partialFile + ETAG_FILE_SUFFIX;

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existingBytes > 0)
        {
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
            // If the archive on the server has changed since the partial file was
            // written, the entity tag will differ and we must receive it in full.
            if (File.Exists(etagFile) && System.Net.Http.Headers.EntityTagHeaderValue.TryParse(File.ReadAllText(etagFile).Trim(), out var knownTag))
            {
                request.Headers.IfRange = new System.Net.Http.Headers.RangeConditionHeaderValue(knownTag);
            }
        }

        using var response = await SendWithStallTimeout(request, ct);

        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            // The stored part is not a prefix of the file on the server - start over.
            log.LogInfo("Download - stored part is not resumable, starting from scratch", partialFile);
            DeletePartial(partialFile);
            throw new IOException("Range is not satisfiable, partial file removed");
        }
        response.EnsureSuccessStatusCode();

        bool resumed = response.StatusCode == HttpStatusCode.PartialContent && existingBytes > 0;
        if (!resumed)
        {
            existingBytes = 0; // server sent the whole file, whatever we had is stale
        }
        long totalBytes = resumed
            ? response.Content.Headers.ContentRange?.Length ?? existingBytes + (response.Content.Headers.ContentLength ?? -1)
            : response.Content.Headers.ContentLength ?? -1;

        RememberEtag(etagFile, response.Headers.ETag);
        log.LogInfo("Download - started", $"{url} => {partialFile}, resumed: {resumed}, from: {existingBytes}, total: {totalBytes}");

        long bytesReceived = existingBytes;
        var buffer = new byte[BUFFER_SIZE];
        await using var src = await response.Content.ReadAsStreamAsync(ct);
        // Append to the partial file instead of truncating it - the earlier bytes are intact.
        await using var dst = new FileStream(partialFile, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);

        int read;
        while ((read = await ReadWithStallTimeout(src, buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, read), ct);
            bytesReceived += read;
            progress?.Invoke(bytesReceived, totalBytes);
        }

        if (totalBytes > 0 && bytesReceived < totalBytes)
        {
            throw new IOException($"Download is not complete: {bytesReceived} of {totalBytes} bytes");
        }
    }

    /// <summary>
    /// Sends the request, aborting if the server does not answer at all within
    /// <see cref="STALL_TIMEOUT"/>.  Distinguishes the user's cancellation from a
    /// stall, so the retry loop does not treat the former as a network error.
    /// </summary>
    private static async Task<HttpResponseMessage> SendWithStallTimeout(HttpRequestMessage request, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(STALL_TIMEOUT);
        try
        {
            return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException($"No answer from the server within {STALL_TIMEOUT.TotalSeconds} s");
        }
    }

    /// <summary>
    /// Reads one buffer, aborting if no data arrives within <see cref="STALL_TIMEOUT"/>.
    /// </summary>
    private static async Task<int> ReadWithStallTimeout(Stream src, byte[] buffer, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(STALL_TIMEOUT);
        try
        {
            return await src.ReadAsync(buffer, stall.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException($"No data from the server within {STALL_TIMEOUT.TotalSeconds} s");
        }
    }

    public static void DeletePartial(string partialFile)
    {
        TryDelete(partialFile);
        TryDelete(partialFile + ETAG_FILE_SUFFIX);
    }

    /// <summary>
    /// Removes the bookkeeping file once the download has completed - the archive
    /// itself is kept, it will be unpacked and deleted later by the updater.
    /// </summary>
    public static void CleanUp(string partialFile) => TryDelete(partialFile + ETAG_FILE_SUFFIX);

    private static void RememberEtag(string etagFile, System.Net.Http.Headers.EntityTagHeaderValue etag)
    {
        if (etag == null)
        {
            TryDelete(etagFile);
        }
        else
        {
            File.WriteAllText(etagFile, etag.ToString());
        }
    }

    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file)) File.Delete(file);
        }
        catch (Exception) { }
    }
}
