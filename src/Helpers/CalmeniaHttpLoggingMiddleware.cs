/*
 * Records requests under /api/Calmenia and their responses through CalmeniaLogger when it is
 * enabled, and passes every other request straight on. The request body is read in full and then
 * rewound so later handlers still see it. The response stream is swapped for a memory buffer while
 * the rest of the pipeline runs, then copied to the real stream. The finally block puts the real
 * stream back and logs status, headers and body. Header values whose names look sensitive are
 * masked by SafeHeaders.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;

namespace ServiceAPI.Elvinix.Helpers
{
    /// <summary>
    /// Logs each api/Calmenia request and response raw, with every body also in Base64, so that
    /// bodies that are not valid text are kept too.
    /// </summary>
    public sealed class CalmeniaHttpLoggingMiddleware
    {
        private readonly RequestDelegate _next;

        public CalmeniaHttpLoggingMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Segment match is case-insensitive: "/api/calmenia/x" is logged, "/api/CalmeniaX" is not.
            if (!CalmeniaLogger.Enabled ||
                !context.Request.Path.StartsWithSegments(new PathString("/api/Calmenia"), StringComparison.OrdinalIgnoreCase))
            {
                await _next(context);
                return;
            }

            var request = context.Request;
            var response = context.Response;

            // The scope is disposed when the method exits, so it also covers the entries written
            // in the finally block.
            using var log = CalmeniaLogger.Begin("HTTP.Calmenia", new
            {
                traceId = context.TraceIdentifier,
                method = request.Method,
                path = request.Path.ToString(),
                query = request.QueryString.ToString(),
                contentType = request.ContentType,
                contentLength = request.ContentLength,
                headers = SafeHeaders(request.Headers),
                remoteIp = context.Connection.RemoteIpAddress?.ToString(),
                remotePort = context.Connection.RemotePort
            });

            Stream originalResponse = response.Body;
            using var responseBuffer = new MemoryStream();

            // This stays false when _next throws, so the response entry can tell a pipeline
            // failure apart from a failure while copying.
            bool pipelineReturned = false;
            try
            {
                // Buffering makes the request body seekable, which the rewind below needs.
                request.EnableBuffering();

                long originalPosition = request.Body.Position;
                try
                {
                    using var requestBuffer = new MemoryStream();
                    // The whole body is held in memory, and the read is cancelled if the client
                    // aborts.
                    await request.Body.CopyToAsync(requestBuffer, 81920, context.RequestAborted);
                    byte[] body = requestBuffer.ToArray();

                    log.Note("HTTP_REQUEST_BODY", new
                    {
                        length = body.Length,
                        rawUtf8 = System.Text.Encoding.UTF8.GetString(body),
                        rawBase64 = Convert.ToBase64String(body)
                    });
                }
                finally
                {
                    // Without this rewind, later handlers would read the body from its end and
                    // find it empty.
                    request.Body.Position = originalPosition;
                }

                // Everything later handlers write goes into this buffer, and nothing reaches the
                // client until the copy below.
                response.Body = responseBuffer;

                await _next(context);
                pipelineReturned = true;

                // Writing leaves the position at the end, so without this reset the copy would
                // send zero bytes.
                responseBuffer.Position = 0;
                await responseBuffer.CopyToAsync(originalResponse, 81920, context.RequestAborted);

                log.Note("HTTP_RESPONSE_COPY_RETURNED");
            }
            catch (Exception ex)
            {
                log.Error("HTTP_PIPELINE_OR_COPY_EXCEPTION", ex);
                throw;
            }
            finally
            {
                // The real stream is restored before logging. If _next threw, the buffered bytes
                // are logged but never sent to the client.
                response.Body = originalResponse;

                try
                {
                    byte[] body = responseBuffer.ToArray();

                    var data = new
                    {
                        statusCode = response.StatusCode,
                        contentType = response.ContentType,
                        headers = SafeHeaders(response.Headers),
                        pipelineReturned,
                        length = body.Length,
                        rawUtf8 = System.Text.Encoding.UTF8.GetString(body),
                        rawBase64 = Convert.ToBase64String(body)
                    };

                    // A failed pipeline is a warning even when its status is still the default
                    // 200.
                    if (response.StatusCode >= 400 || !pipelineReturned)
                        log.Warning("HTTP_RESPONSE", data);
                    else
                        log.Note("HTTP_RESPONSE", data);
                }
                catch (Exception ex)
                {
                    // Failures while capturing are only logged, so they neither replace an
                    // exception already in flight nor fail a request that succeeded.
                    log.Error("HTTP_CAPTURE_EXCEPTION", ex);
                }
            }
        }

        /// <summary>
        /// The lowercased header name is checked for substrings. For example, "X-Auth-Token"
        /// contains "token" and "Set-Cookie" contains "cookie", so both get ["[REDACTED]"] in place
        /// of their values, while their keys are kept.
        /// </summary>
        private static object SafeHeaders(IHeaderDictionary headers)
        {
            return headers.ToDictionary(
                h => h.Key,
                h =>
                {
                    string key = h.Key.ToLowerInvariant();

                    if (key.Contains("authorization") ||
                        key.Contains("cookie") ||
                        key.Contains("token") ||
                        key.Contains("api-key") ||
                        key.Contains("apikey") ||
                        key.Contains("secret") ||
                        key.Contains("password"))
                    {
                        return new[] { "[REDACTED]" };
                    }

                    return h.Value.ToArray();
                });
        }
    }
}
