/*
 * Wraps one shared HttpClient for web calls: reachability checks, GETs, bearer-authorized posts,
 * file download and multipart upload. Every call goes through _http, so the 15-second ApiTimeout
 * applies to all of them. The Secured methods set the Authorization header on each request, not on
 * the client. Failed statuses surface through EnsureSuccessStatusCode as HttpRequestException,
 * which GetJsonSecured turns into ApiConnectionException when ExceptionHelper classes it as a
 * connection problem.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LicenseManager3.Logic.Entities;

#pragma warning disable SYSLIB0014

namespace LicenseManager3.Logic.Helpers
{
    public static class HttpHelper
    {
        public static readonly TimeSpan ApiTimeout = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Static and reused across calls; headers set per request keep concurrent calls with
        /// different tokens apart.
        /// </summary>
        static HttpClient _http = new HttpClient { Timeout = ApiTimeout };

        public static async Task<bool> CanReach(string url)
        {
            try
            {
                // Any response, an error status included, counts as reachable. Only the headers
                // are awaited, and the response is disposed without reading the body.
                using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                // TaskCanceled — це часто таймаут (і навіть якщо це не таймаут — контракт той самий)
                return false;
            }
        }

        /// <summary>
        /// Example: a URL whose query is ?a=1&amp;b=2, with name b and value "x y", ends with the
        /// query a=1&amp;b=x%20y. Only the new value is escaped; existing pairs are written back as
        /// they were parsed.
        /// </summary>
        public static string AddQueryParamToUrl(string url, string paramName, string paramValue)
        {
            var uriBuilder = new UriBuilder(url);
            var query = ParseQueryString(uriBuilder.Query);

            // Встановити або оновити параметр
            query[paramName] = Uri.EscapeDataString(paramValue);

            // Перезаписати Query
            uriBuilder.Query = BuildQueryString(query);
            return uriBuilder.ToString();
        }

        private static NameValueCollection ParseQueryString(string query)
        {
            var collection = new NameValueCollection();

            if (string.IsNullOrEmpty(query))
            {
                return collection;
            }

            if (query.StartsWith("?"))
            {
                query = query.Substring(1);
            }

            foreach (var pair in query.Split('&'))
            {
                // The limit of 2 keeps any '=' inside the value, and a pair with no '=' is
                // dropped. NameValueCollection merges a repeated key into one comma-separated
                // value.
                var keyValue = pair.Split('=', 2);
                if (keyValue.Length == 2)
                {
                    collection.Add(keyValue[0], keyValue[1]);
                }
            }

            return collection;
        }

        private static string BuildQueryString(NameValueCollection queryParams)
        {
            var sb = new StringBuilder();
            foreach (var key in queryParams.AllKeys)
            {
                if (sb.Length > 0)
                    sb.Append("&");

                // Keys are written unescaped and values exactly as stored.
                sb.AppendFormat("{0}={1}", key, queryParams[key]);
            }

            return sb.ToString();
        }

        public static async Task<string> GetString(string url)
        {
            return await _http.GetStringAsync(url);
        }

        public static async Task<string> GetStringSecured(string url, string bearerToken)
        {
            using HttpRequestMessage request = new(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

            using var response = await _http.SendAsync(request);
            // A non-success status throws HttpRequestException carrying the status code, which
            // IsConnectionProblem uses to tell 5xx from 4xx.
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        public static async Task UploadStringSecured(string url, string bearerToken, string data)
        {
            // The string goes through SerializeJson before being sent as the JSON body.
            var jsonData = SerializationHelper.SerializeJson(data);

            using HttpRequestMessage request = new(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            request.Content = new StringContent(jsonData, Encoding.UTF8, "application/json");

            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
        }

        public static async Task<string> UploadValuesSecured(string url, string bearerToken, IEnumerable<KeyValuePair<string, string>> values)
        {
            using HttpRequestMessage request = new(HttpMethod.Post, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
            request.Content = new FormUrlEncodedContent(values);

            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }

        /// <summary>
        /// GETs and deserializes a JSON answer; a connection problem comes back as ApiConnectionException.
        /// </summary>
        public static async Task<T> GetJsonSecured<T>(string url, string bearerToken) where T : class
        {
            try
            {
                return SerializationHelper.DeserializeJson<T>(await GetStringSecured(url, bearerToken));
            }
            catch (Exception ex) when (ExceptionHelper.IsConnectionProblem(ex))
            {
                // Only timeouts, failures without a response and 5xx statuses are wrapped; other
                // failures propagate unchanged.
                throw new ApiConnectionException("Can’t connect to our servers", ex);
            }
        }

        public static async Task DownloadFile(string url, string destPath, CancellationToken ct = default)
        {
            // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
            // first.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            await using var src = await response.Content.ReadAsStreamAsync(ct);
            // FileMode.Create overwrites an existing file. If the copy fails or is cancelled, a
            // partly written file stays at destPath.
            await using var dst =  new FileStream(destPath, FileMode.Create, FileAccess.Write, FileShare.None);
            await src.CopyToAsync(dst, ct);

        }
        public static async Task<string> UploadFile(string url, string fileToUpload)
        {
            using HttpRequestMessage request = new (HttpMethod.Post, url);

            await using var fileStream = new FileStream(fileToUpload, FileMode.Open, FileAccess.Read);
            // The file goes out as a form field named "file" with its bare file name; no
            // Authorization header is set here.
            using var content = new MultipartFormDataContent
            {
                { new StreamContent(fileStream), "file", Path.GetFileName(fileToUpload) }
            };

            request.Content = content;

            using var response = await _http.SendAsync(request);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
