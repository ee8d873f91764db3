/*
 * Classifies and formats exceptions, for callers that log them or decide whether a failure was a
 * connection problem. The three methods are independent and hold no state.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace LicenseManager3.Logic.Helpers
{
    public static class ExceptionHelper
    {
        public static bool IsConnectionProblem(Exception ex)
        {
            // A cancelled task counts as a connection problem because an HttpClient timeout
            // surfaces as TaskCanceledException.
            if (ex is TaskCanceledException)
            { 
                // or TimeoutException, depending on the HttpClient
                return true;
            }
            //If it is 500s that can mean the internal server error. From my experience it can apper in case of database connection problem
            else if (ex is HttpRequestException httpEx && (!httpEx.StatusCode.HasValue || (int)httpEx.StatusCode.Value >= 500))
            {
                // A missing status code means the request failed before any response arrived. 4xx
                // codes and every other exception type return false.
                return true;
            }
            return false;
        }

        public static string GetDetails(Exception ex)
        {
            if (ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            var result = new StringBuilder();

            var innerEx = ex;
            var innerExIndex = 1;
            while (innerEx != null)
            {
                // Each exception in the chain gets a 1-based index and its type name, e.g. "[1
                // (InvalidOperationException)]: message", followed by its stack trace, then "[2
                // ...]" for the inner one.
                result.Append($"[{innerExIndex} ({innerEx.GetType().Name})]: ");
                result.AppendLine(innerEx.Message);
                result.AppendLine(innerEx.StackTrace);

                innerEx = innerEx.InnerException;
                innerExIndex++;
            }

            return result.ToString();
        }

        public static string GetWebDetails(Exception ex)
        {
            var result = ex.Message;
            if (ex is WebException wex && wex.Response != null)
            {
                using (var response = wex.Response)
                using (var reader = new StreamReader(response.GetResponseStream()))
                {
                    // The server's response body replaces the message when there is one; the using
                    // blocks dispose the response after reading.
                    result = reader.ReadToEnd();
                }
            }

            return result;
        }

    }
}
