/*
 * Runs scale commands for one terminal. Each method takes the terminal's Calmenia from tk at the
 * moment of the call and runs the blocking scale call on a pool thread. Each method logs its
 * arguments and any exception through CalmeniaLogger, then rethrows the exception. Factor reads,
 * product sends and clear-and-send are awaited to completion. The product read works the other
 * way: it returns at once, and its result arrives later in ProductList through an event handler
 * that is attached only while the read runs.
 */
using ServiceAPI.Elvinix.DTO;
using ServiceAPI.Elvinix.Helpers;
using ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServiceAPI.Elvinix.Repository
{
    /// <summary>
    /// One terminal's jobs, cached per terminal IP. Each job goes to the terminal's current Calmenia
    /// in CalmeniaService.Karins, which is replaced when the scale reconnects.
    /// </summary>
    public class CalmeniaRepository
    {
        private readonly TerminalSylaroInfoDTO terminal;

        public CalmeniaRepository(TerminalSylaroInfoDTO terminal)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaRepository.CalmeniaRepository", new { terminal }))
            {
                try
                {
                    this.terminal = terminal;
                    // Refuses to build a repository for a terminal that has no Calmenia yet. Every
                    // later call still reads tk again rather than keeping the one seen here.
                    if (tk == null)
                    {
                        throw new InvalidOperationException("No Calmenia is started for terminal " + terminal.TerminalIP);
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
        /// Found by matching TerminalIP against ScaleIp and evaluated again on every access. If two
        /// entries share an IP, the first one wins.
        /// </summary>
        public Calmenia tk => CalmeniaService.Karins.FirstOrDefault(f => f.ScaleIp == terminal.TerminalIP).Calmenia;

        /// <summary>
        /// True while a scale from TerminalIP is connected to the listener of tk.
        /// </summary>
        public bool StatusConnection
        {
            get
            {
                // Read once so that the null check and the port comparison below both look at the
                // same Calmenia, even if Karins is replaced in between.
                var calmenia = tk;
                // ToArray copies the connection list so that Any scans a fixed snapshot. A
                // connection counts only when its Flag is set, its scaleIp matches and its local
                // port equals this Calmenia's tcpPort, so a socket on another listener from the
                // same IP is not taken as connected.
                return calmenia != null && Connections.ListcConnectionThreads.ToArray().Any(c => c != null && c.Flag
                    && c.scaleIp == terminal.TerminalIP && CalmeniaLogger.LocalPort(c.Client) == calmenia.tcpPort);
            }
        }

        public bool WaitConnction => !StatusConnection;

        public bool RunThread { get; private set; }

        public List<ProductModel> ProductList { get; private set; }

        public async Task GetFactorsFromCalmenia(string memoryNumber, bool isFirst)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaRepository.GetFactorsFromCalmenia", new { memoryNumber, isFirst, terminal }))
            {
                try
                {
                    // Captured before Task.Run so the job goes to the Calmenia that is current at
                    // the call, not to one that a reconnect installs while the job waits for a
                    // thread.
                    var calmenia = tk;
                    // A terminal without a UcGuid is sent Guid.Empty.
                    await Task.Run(() => calmenia.GetOneFactorsFromScale(terminal.ElvinixName, terminal.TerminalIP, memoryNumber, terminal.UcGuid ?? Guid.Empty, isFirst));
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts the read and returns; RunThread clears when it ends, with ProductList null when the
        /// scale sent no list.
        /// </summary>
        public Task GetProductFromCalmenia(string startIndex, string offset)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaRepository.GetProductFromCalmenia", new { startIndex, offset, terminal }))
            {
                try
                {
                    var calmenia = tk;
                    // Both are set before the task starts, so a caller that checks right after
                    // this method returns never sees the previous read's list or an already
                    // finished flag.
                    ProductList = null;
                    RunThread = true;
                    Task.Run(() =>
                    {
                        using (var readLog = CalmeniaLogger.Begin("CalmeniaRepository.GetProductFromCalmenia.Read", new { startIndex, offset, terminal }))
                        {
                            // The handler ignores scaleName and scaleIp and keeps whatever list
                            // the event delivers. It is removed in finally, so a later read on the
                            // same Calmenia is not also written through this one.
                            Calmenia.OnGetProductFromScaleDelegate received = (scaleName, scaleIp, productList) => ProductList = productList;
                            calmenia.OnGetProductFromScale += received;
                            try
                            {
                                calmenia.GetProductListFromScale(terminal.ElvinixName, terminal.TerminalIP, startIndex, offset);
                            }
                            catch (Exception ex)
                            {
                                // Errors of the read stop here and never reach the caller, whose
                                // task has already completed; the caller only sees RunThread drop
                                // with ProductList still null.
                                readLog.Error("CAUGHT_EXCEPTION", ex, null);
                            }
                            finally
                            {
                                calmenia.OnGetProductFromScale -= received;
                                // Cleared only after the handler is removed, so once RunThread
                                // reads false, ProductList no longer changes.
                                RunThread = false;
                            }
                        }
                    });
                    // The task returned here is already complete and does not follow the
                    // background read.
                    return log.Result(Task.CompletedTask);
                }
                catch (Exception ex)
                {
                    // Resets the flag so that a failure before the read started does not leave
                    // RunThread stuck at true.
                    RunThread = false;
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }

        public async Task SendProductToCalmenia(List<ProductModel> productList)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaRepository.SendProductToCalmenia", new { productList, terminal }))
            {
                try
                {
                    var calmenia = tk;
                    await Task.Run(() => calmenia.SendProductListToScale(terminal.ElvinixName, terminal.TerminalIP, productList));
                }
                catch (Exception ex)
                {
                    log.Error("UNHANDLED_EXCEPTION", ex, null);
                    throw;
                }
            }
        }

        public async Task ClearAndSendProductToCalmenia(List<ProductModel> productList)
        {
            using (var log = CalmeniaLogger.Begin("CalmeniaRepository.ClearAndSendProductToCalmenia", new { productList, terminal }))
            {
                try
                {
                    var calmenia = tk;
                    await Task.Run(() =>
                    {
                        // Both steps run in one pool task, clear first. An exception from the
                        // clear skips the send, and the send never starts before the clear has
                        // returned.
                        calmenia.ClearAllProductFromMemory(terminal.ElvinixName, terminal.TerminalIP);
                        calmenia.SendProductListToScale(terminal.ElvinixName, terminal.TerminalIP, productList);
                    });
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
