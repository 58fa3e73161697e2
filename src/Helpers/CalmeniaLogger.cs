/*
 * Writes structured JSON log records, one line per event, to a text file per local day and
 * process, but only while the loaded configuration enables it. Begin opens a Scope and makes it
 * the ambient current scope for the async flow, so nested Begin calls become child spans that
 * share the parent's trace id. The Scope methods all go through Write, which numbers, serializes
 * and appends each record under one lock, shrinking known object types to snapshots first.
 * Configure must run before anything is written, and disposing a scope writes an EXIT summary and
 * restores its parent as current.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Configuration;
using ServiceAPI.Elvinix.DTO;
using ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI;
using ServiceAPI.Elvinix.Repository;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceAPI.Elvinix.Helpers
{
    public static class CalmeniaLogger
    {
        /// <summary>
        /// Guards numbering, serialization and the file append together, so records never
        /// interleave and Sequence order matches file order.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Holds the innermost open scope for the current async flow; a value set inside an awaited
        /// async method does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<Scope> Current = new AsyncLocal<Scope>();
        /// <summary>
        /// The false argument means no byte-order mark is emitted when appending.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);
        /// <summary>
        /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters as they are; data nested
        /// deeper than 64 levels makes serialization throw, which Write catches.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            MaxDepth = 64
        };
        private static readonly int Pid = Process.GetCurrentProcess().Id;
        /// <summary>
        /// Only incremented inside the Gate lock.
        /// </summary>
        private static long Sequence;
        private static IConfiguration _configuration;

        public static void Configure(IConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            // Volatile publication lets other threads see the new configuration; calling again
            // replaces it.
            Volatile.Write(ref _configuration, configuration);
        }

        public static bool Enabled
        {
            get
            {
                var configuration = Volatile.Read(ref _configuration);
                // Read on every call; a missing key or a value bool.TryParse rejects, such as
                // "yes", counts as disabled, while "True" or "true" enables.
                return configuration != null && bool.TryParse(configuration["CalmeniaLogging:Enabled"], out var enabled) && enabled;
            }
        }

        public static string LogDirectory
        {
            get
            {
                // A non-blank environment variable overrides the default folder under the
                // application base directory.
                var directory = Environment.GetEnvironmentVariable("CALMENIA_LOG_DIR");
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    return directory;
                }

                return Path.Combine(AppContext.BaseDirectory, "CalmeniaLogs");
            }
        }

        public static Scope Begin(string operation, object input = null)
        {
            // A scope is created and made current even when logging is disabled; only the writes
            // are skipped.
            var parent = Current.Value;
            var scope = new Scope(operation, parent);
            Current.Value = scope;
            scope.Note("ENTER", input);
            return scope;
        }

        public static int? LocalPort(TcpClient client)
        {
            try
            {
                // Yields null for a null client, a non-IP endpoint, or any exception thrown while
                // reading the socket.
                return (client?.Client?.LocalEndPoint as System.Net.IPEndPoint)?.Port;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Replaces some known types with small anonymous summaries before serialization; any other
        /// value is serialized as given.
        /// </summary>
        private static object Snapshot(object value)
        {
            if (value is ObjectResult objectResult)
            {
                return new
                {
                    Type = objectResult.GetType().Name,
                    objectResult.StatusCode,
                    Value = Snapshot(objectResult.Value)
                };
            }

            // ObjectResult is tested first so its Value is kept; this general branch records only
            // the type name and status code.
            if (value is IStatusCodeActionResult statusCodeResult)
            {
                return new
                {
                    Type = value.GetType().Name,
                    statusCodeResult.StatusCode
                };
            }

            // Records only the task's id and status, without awaiting it or reading its result.
            if (value is Task task)
            {
                return new
                {
                    task.Id,
                    Status = task.Status.ToString(),
                    Note = "Task reference, not a confirmed final result"
                };
            }

            // Copies these members as they stand, plus the client's local port through LocalPort.
            if (value is CalmeniaClientThread thread)
            {
                return new
                {
                    thread.scaleIp,
                    thread.ThisPort,
                    thread.ConnectionLogId,
                    thread.Flag,
                    thread.BalanceCode,
                    thread.MemoryNumber,
                    LocalPort = LocalPort(thread.Client)
                };
            }

            if (value is CalmeniaRepository repository)
            {
                return new
                {
                    repository.tk,
                    repository.RunThread,
                    repository.WaitConnction,
                    repository.ProductList
                };
            }

            return value;
        }

        /// <summary>
        /// Maps a returned value to an event name; order matters, so a bool is classified before
        /// the checks that follow.
        /// </summary>
        private static string ResultEvent(object value)
        {
            if (value == null)
            {
                return "RETURN_NULL";
            }

            if (value is bool success)
            {
                return success ? "RETURN_TRUE" : "RETURN_FALSE";
            }

            // A null status code falls through; 204 gives RETURN_HTTP_RESULT, 404 gives
            // RETURN_HTTP_ERROR.
            if (value is IStatusCodeActionResult actionResult && actionResult.StatusCode.HasValue)
            {
                return actionResult.StatusCode.Value < 400 ? "RETURN_HTTP_RESULT" : "RETURN_HTTP_ERROR";
            }

            // Any non-generic ICollection with zero items, such as an empty List, counts as empty.
            if (value is ICollection collection && collection.Count == 0)
            {
                return "RETURN_EMPTY";
            }

            if (value is Task)
            {
                return "RETURN_TASK";
            }

            return "RETURN";
        }

        /// <summary>
        /// Writes to standard error only while enabled, and swallows its own exceptions so logging
        /// never throws into the caller.
        /// </summary>
        private static void Fallback(string message)
        {
            if (!Enabled)
            {
                return;
            }

            try
            {
                Console.Error.WriteLine("[CalmeniaLogger] " + message);
            }
            catch
            {
            }
        }

        private static void Write(Scope scope, string level, string eventName, object data, Exception error)
        {
            // The check outside the lock avoids locking when disabled; the check inside catches a
            // change made while waiting.
            if (!Enabled)
            {
                return;
            }

            try
            {
                lock (Gate)
                {
                    if (!Enabled)
                    {
                        return;
                    }

                    // Time and sequence are taken inside the lock so both increase together
                    // through the file.
                    var timestamp = DateTimeOffset.Now;
                    var sequence = ++Sequence;
                    string json;
                    try
                    {
                        json = JsonSerializer.Serialize(new
                        {
                            Timestamp = timestamp.ToString("O"),
                            Sequence = sequence,
                            ProcessId = Pid,
                            ThreadId = Thread.CurrentThread.ManagedThreadId,
                            scope.TraceId,
                            scope.SpanId,
                            scope.ParentSpanId,
                            scope.Operation,
                            Level = level,
                            Event = eventName,
                            scope.ElapsedMilliseconds,
                            Data = Snapshot(data),
                            Exception = error?.ToString()
                        }, JsonOptions);
                    }
                    catch (Exception serializationError)
                    {
                        // Reduced record without Data, ThreadId, ParentSpanId or elapsed time,
                        // keeping the data's type name and the serialization error; if this also
                        // throws, the outer catch handles it.
                        json = JsonSerializer.Serialize(new
                        {
                            Timestamp = timestamp.ToString("O"),
                            Sequence = sequence,
                            ProcessId = Pid,
                            scope.TraceId,
                            scope.SpanId,
                            scope.Operation,
                            Level = level,
                            Event = eventName,
                            Exception = error?.ToString(),
                            DataType = data?.GetType().FullName,
                            SerializationError = serializationError.ToString()
                        }, JsonOptions);
                    }

                    var directory = LogDirectory;
                    // Runs on every write, so a deleted folder is recreated; it does nothing when
                    // the folder exists.
                    Directory.CreateDirectory(directory);
                    // The name combines the local date, formatted yyyy-MM-dd, with the process id,
                    // so each process starts a new file each local day.
                    var path = Path.Combine(
                        directory,
                        "Calmenia-" + timestamp.ToString("yyyy-MM-dd") + "-" + Pid + ".txt");
                    File.AppendAllText(path, json + Environment.NewLine, Utf8);
                }
            }
            catch (Exception loggingError)
            {
                // Directory, file or lock failures end up on standard error instead of reaching
                // the caller.
                Fallback(scope.Operation + " / " + eventName + " / " + loggingError);
            }
        }

        /// <summary>
        /// One span of work: a generated SpanId, the TraceId of its root, and counters of warnings
        /// and errors for the EXIT summary.
        /// </summary>
        public sealed class Scope : IDisposable
        {
            private readonly Scope _parent;
            /// <summary>
            /// Starts when the scope is constructed, before the ENTER record is written.
            /// </summary>
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            private int _errors;
            private int _warnings;
            /// <summary>
            /// Kept as an int so Interlocked.Exchange can make Dispose run once.
            /// </summary>
            private int _disposed;

            public string Operation { get; }
            public string TraceId { get; }
            public string SpanId { get; } = Guid.NewGuid().ToString("N");
            public string ParentSpanId => _parent?.SpanId;
            public long ElapsedMilliseconds => _clock.ElapsedMilliseconds;

            internal Scope(string operation, Scope parent)
            {
                Operation = operation;
                _parent = parent;
                // A child inherits its parent's trace id; a root scope gets a fresh one.
                TraceId = parent?.TraceId ?? Guid.NewGuid().ToString("N");
            }

            public void Note(string eventName, object data = null)
            {
                Write(this, "INFO", eventName, data, null);
            }

            /// <summary>
            /// The counter is raised only while enabled, so EXIT counts only warnings logged while
            /// enabled.
            /// </summary>
            public void Warning(string eventName, object data = null)
            {
                if (!Enabled)
                {
                    return;
                }

                Interlocked.Increment(ref _warnings);
                Write(this, "WARN", eventName, data, null);
            }

            public void Error(string eventName, Exception error, object data = null)
            {
                if (!Enabled)
                {
                    return;
                }

                Interlocked.Increment(ref _errors);
                Write(this, "ERROR", eventName, data, error);
            }

            /// <summary>
            /// Returns the value unchanged so a method can end with return scope.Result(x); false,
            /// null and HTTP error results are logged as warnings and counted, others as notes.
            /// </summary>
            public T Result<T>(T value)
            {
                if (!Enabled)
                {
                    return value;
                }

                try
                {
                    var eventName = ResultEvent(value);
                    if (eventName == "RETURN_FALSE" || eventName == "RETURN_NULL" || eventName == "RETURN_HTTP_ERROR")
                    {
                        Warning(eventName, value);
                    }
                    else
                    {
                        Note(eventName, value);
                    }
                }
                catch (Exception error)
                {
                    // A failure while classifying or logging still lets the value be returned.
                    Fallback(error.ToString());
                }

                return value;
            }

            public void Dispose()
            {
                // A second Dispose returns here without writing another EXIT.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                {
                    return;
                }

                // Stopped first so the EXIT record carries the final duration.
                _clock.Stop();
                Note("EXIT", new
                {
                    Errors = _errors,
                    Warnings = _warnings,
                    Outcome = _errors > 0 ? "ERROR_OBSERVED" : _warnings > 0 ? "WARNING_OBSERVED" : "METHOD_EXITED",
                    Note = "Method exit does not prove device acknowledgement or database commit"
                });

                // Restores the parent only if this scope is still current, so disposing out of
                // order leaves a newer current scope in place.
                if (ReferenceEquals(Current.Value, this))
                {
                    Current.Value = _parent;
                }
            }
        }
    }
}
