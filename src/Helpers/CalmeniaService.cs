/*
 * Starts one Calmenia client for each active terminal row and keeps the clients in the static
 * Karins list, keyed by terminal IP. The constructor runs StartServiseCalmenia synchronously. That
 * method reads the terminals through ReturnTerminalElvinix, which queries SQL via ToolBox.RunTask,
 * and blocks on the result. The hosted-service members run around that: StartAsync launches
 * ExecuteAsync, StopAsync cancels the shared token source and waits, and Dispose cancels it and
 * then sends a GET to the local /api/Calmenia/Start endpoint. Each method runs inside a
 * CalmeniaLogger scope and logs, then rethrows, anything it does not handle itself.
 */
using Microsoft.Extensions.Hosting;
using ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI;
using ServiceAPI.Elvinix.Repository;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace ServiceAPI.Elvinix.Helpers
{
    public class CalmeniaService : IHostedService, IDisposable
    {
        public static List<(CalmeniaRepository CalmeniaRepository, string ScaleIp)> calmeniaList = new List<(CalmeniaRepository CalmeniaRepository, string ScaleIp)>();
        /// <summary>
        /// Cancelled by both StopAsync and Dispose; a second Cancel on an already-cancelled source
        /// has no further effect.
        /// </summary>
        private readonly CancellationTokenSource _stoppingCts = new CancellationTokenSource();
        /// <summary>
        /// Null until StartAsync runs; StopAsync reads null as "stop called without start".
        /// </summary>
        private Task _executingTask;
        /// <summary>
        /// Shared across instances and keyed by terminal IP; StartServiseCalmenia keeps at most one
        /// Calmenia per IP here.
        /// </summary>
        public static List<(Calmenia Calmenia, string ScaleIp)> Karins = new List<(Calmenia Calmenia, string ScaleIp)>();
        /// <summary>
        /// Terminal clients are started while the instance is constructed, before StartAsync is
        /// called. A failure while loading or starting them is logged and rethrown, so construction
        /// itself fails.
        /// </summary>
        public CalmeniaService()
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaService.CalmeniaService", null))
            {
                try
                {
                    // Because Karins is static, a second instance only starts terminals whose IP
                    // is not already listed.
                    StartServiseCalmenia();
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }

        #region Hosted Service
        /// <summary>
        /// ExecuteAsync contains no await, so its task is already complete when checked here, and
        /// the first branch returns it. Any fault it holds therefore reaches the caller.
        /// </summary>
        public virtual Task StartAsync(CancellationToken cancellationToken)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaService.StartAsync", new { cancellationToken }))
            {
                try
                {
                    // Store the task we're executing
                    _executingTask = ExecuteAsync(_stoppingCts.Token);

                    // If the task is completed then return it,
                    // this will bubble cancellation and failure to the caller
                    if (_executingTask.IsCompleted)
                    {
                        return log.Result<Task>(_executingTask);
                    }

                    // Otherwise it's running
                    return log.Result<Task>(Task.CompletedTask);
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }

        /// <summary>
        /// Task.WhenAny returns when the executing task ends or when the caller's token fires,
        /// whichever comes first. It does not rethrow a fault from either task, so a failed
        /// ExecuteAsync does not make StopAsync throw.
        /// </summary>
        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaService.StopAsync", new { cancellationToken }))
            {
                try
                {
                    // Stop called without start
                    if (_executingTask == null)
                    {
                        log.Note("EARLY_RETURN", null);
                        return;
                    }

                    try
                    {
                        // Signal cancellation to the executing method
                        _stoppingCts.Cancel();
                    }
                    finally
                    {
                        // Wait until the task completes or the stop token triggers
                        await Task.WhenAny(_executingTask, Task.Delay(Timeout.Infinite,
                                                                      cancellationToken));
                    }
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }
        /// <summary>
        /// The GET below blocks the disposing thread for up to 10 seconds and targets the port held
        /// in ConnectionInfo.port. Only the Cancel call or the logger can reach the outer catch.
        /// </summary>
        public virtual void Dispose()
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaService.Dispose", null))
            {
                try
                {
                    // Cancel background tasks upon ApplicationStopping
                    _stoppingCts.Cancel();
                    try
                    {
                        // Runs after cancellation. A failed or timed-out call to the local
                        // /api/Calmenia/Start endpoint is only logged, so Dispose does not throw from
                        // it.
                        var requestCalmenia = WebRequest.Create("http://localhost:" + ConnectionInfo.port + "/api/Calmenia/Start");
                        requestCalmenia.Method = "GET";
                        requestCalmenia.Timeout = 10000; //set timeout to 10 sec
                        log.Note("LOCAL_HTTP_REQUEST", new { Uri = requestCalmenia.RequestUri.ToString(), requestCalmenia.Method, requestCalmenia.Timeout });
                        using var responseCalmenia = requestCalmenia.GetResponse();
                        log.Note("LOCAL_HTTP_RESPONSE", new { StatusCode = (responseCalmenia as HttpWebResponse)?.StatusCode, responseCalmenia.ContentLength });
                    }
                    catch (Exception ex)
                    {
                        log.Error("CAUGHT_EXCEPTION", ex, null);
                    }
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }
        #endregion
        /// <summary>
        /// Only opens and disposes a log scope and never reads stoppingToken, so it finishes at
        /// once.
        /// </summary>
        protected async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            using (CalmeniaLogger.Begin("CalmeniaService.ExecuteAsync", new { stoppingToken }))
            {
            }
        }
        /// <summary>
        /// Adds at most one client per TerminalIP, built from ElvinixName and TerminalPort, and
        /// starts it right away. For example, rows with IPs A, A and B start two clients: the
        /// second A row is skipped. If the query fails, the list is empty and nothing starts.
        /// </summary>
        public static void StartServiseCalmenia()
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaService.StartServiseCalmenia", null))
            {
                try
                {
                    // Query errors are caught inside ReturnTerminalElvinix and come back as an
                    // empty list, so this call only fails through its logging or error-file code.
                    var newTerminals = ReturnTerminalElvinix().Result;
                    foreach (var terminal in newTerminals)
                    {
                        if (!Karins.Any(a => a.ScaleIp == terminal.TerminalIP))
                        {
                            Karins.Add((new Calmenia(terminal.ElvinixName, ConnectionType.Wireless, terminal.TerminalPort), terminal.TerminalIP));
                            // The Any check guarantees the IP was not present before, so First
                            // finds the entry just added.
                            var calmenia = Karins.First(f => f.ScaleIp == terminal.TerminalIP).Calmenia;
                            calmenia.Start();
                        }
                    }
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }
        /// <summary>
        /// Reads active terminals of company 1. On a query failure it logs the error, may append it
        /// to a file, and returns an empty list instead of throwing.
        /// </summary>
        public static async Task<List<TerminalElvinix>> ReturnTerminalElvinix()
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaService.ReturnTerminalElvinix", null))
            {
                try
                {
                    var query = "select * from TerminalElvinix where ElvinixCompanyID = 1 and Active = 1";
                    try
                    {
                        log.Note("SQL_QUERY_REQUEST", new { query });
                        // Columns map to TerminalElvinix properties by name.
                        return log.Result<List<TerminalElvinix>>(await ToolBox.RunTask<TerminalElvinix>(query));
                    }
                    catch (Exception e)
                    {
                        log.Error("CAUGHT_EXCEPTION", e, null);
                        // The error file is written only when CalmeniaLogger.Enabled is set; entries
                        // are appended under LogError beside the application.
                        var path = System.IO.Path.GetDirectoryName(System.AppContext.BaseDirectory);
                        if (CalmeniaLogger.Enabled)
                        {
                            bool exists = System.IO.Directory.Exists(path + @"\LogError");
                            if (!exists)
                                System.IO.Directory.CreateDirectory(path + @"\LogError");


                            // Each failure appends two lines: the current time in the culture's
                            // general "G" format, then the full exception text.
                            using (var writer = System.IO.File.AppendText(path + @"\LogError\123.txt"))
                            {
                                writer.WriteLine(DateTime.Now.ToString(@"G"));  // "G" for general
                                writer.WriteLine(e.ToString());
                                writer.Dispose();
                            }
                        }
                        return log.Result<List<TerminalElvinix>>(new List<TerminalElvinix>());
                    }
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }
    }
}
