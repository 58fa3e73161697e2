/*
 * Exposes HTTP endpoints that find or create a CalmeniaRepository for a terminal's IP in the
 * shared static CalmeniaService.calmeniaList, wait for its connection, and then hand the request
 * to it. Every action opens a CalmeniaLogger scope, logs an unhandled exception and rethrows it.
 * The data actions poll the repository's WaitConnction flag up to 20 times at 200 ms, which is
 * about 4 seconds, and return 404 when it stays set. The product-list action also polls RunThread
 * before it reads ProductList.
 */
using Microsoft.AspNetCore.Mvc;
using ServiceAPI.Elvinix.Helpers;
using ServiceAPI.Elvinix.Repository;
using ServiceAPI.Elvinix.DTO;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.IO;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting.Internal;
using System.Linq.Expressions;

namespace ServiceAPI.Elvinix.Controllers
{
    [Route("api/[controller]")]
    
    public class CalmeniaController : Controller
    {
        /// <summary>
        /// Finds the repository whose ScaleIp equals the terminal IP. If none matches, it adds a
        /// new one built from the DTO and looks it up again, so one list entry is shared by all
        /// later requests for that IP.
        /// </summary>
        private CalmeniaRepository getCalmeniaRepository(TerminalSylaroInfoDTO Terminalkarin)
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.getCalmeniaRepository", new { Terminalkarin, traceId = HttpContext?.TraceIdentifier });
            try
            {

            // Entries are (CalmeniaRepository, ScaleIp) value tuples, so when no IP matches,
            // FirstOrDefault yields a default tuple and .CalmeniaRepository is null instead of throwing.
            var kr = CalmeniaService.calmeniaList.FirstOrDefault(f => f.ScaleIp == Terminalkarin.TerminalIP).CalmeniaRepository;
            if (kr == null)
            {
                try
                {
                    CalmeniaService.calmeniaList.Add((new CalmeniaRepository(Terminalkarin), Terminalkarin.TerminalIP));
                }
                catch (Exception ex)
                {
                    __log.Error("CAUGHT_EXCEPTION", ex);
                    // Failures while building or adding a repository are appended to LogError
                    // under the application base directory, but only when CalmeniaLogger.Enabled
                    // is set.
                    var path = Path.GetDirectoryName(AppContext.BaseDirectory);
                    if (CalmeniaLogger.Enabled)
                    {
                        bool exists = System.IO.Directory.Exists(path + "\\LogError");
                        if (!exists)
                            System.IO.Directory.CreateDirectory(path + "\\LogError");
                        var invalidChars = Path.GetInvalidFileNameChars();
                        // Characters not allowed in file names become '_', and a null ElvinixName
                        // adds no suffix, so each scale name gets its own error file.
                        var elvinixFileName = string.Concat((Terminalkarin.ElvinixName ?? string.Empty).Select(c => invalidChars.Contains(c) ? '_' : c));
                        using (StreamWriter w = System.IO.File.AppendText(path + "\\LogError\\getCalmeniaRepository" + elvinixFileName + ".txt"))
                        {
                            // Each entry starts with the current local time in the culture's
                            // general "G" format, followed by the full exception text.
                            w.WriteLine(DateTime.Now.ToString("G"));
                            w.WriteLine($"{ex.ToString()}");
                            w.Dispose();
                        }
                    }

                }
                // The second lookup returns null when the add above threw. Callers then fail on
                // their first property access of kr.
                kr = CalmeniaService.calmeniaList.FirstOrDefault(f => f.ScaleIp == Terminalkarin.TerminalIP).CalmeniaRepository;
            }

            return __log.Result(kr);
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }
        [HttpGet]
        [Route("Start")]
        public IActionResult AppInit()
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.AppInit", new { traceId = HttpContext?.TraceIdentifier });
            try
            {

            // The instance is not kept, and the endpoint returns 200 OK unless the constructor
            // throws.
            new CalmeniaService();
            return __log.Result(Ok());
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }

        [HttpPost("GetStatusConnectionElvinix")]
        public async Task<bool> GetStatusConnectionCalmenia([FromBody] TerminalSylaroInfoDTO Terminalkarin)
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.GetStatusConnectionCalmenia", new { Terminalkarin, traceId = HttpContext?.TraceIdentifier });
            try
            {

            // This inner catch turns any failure, including a null repository from the lookup,
            // into a false response instead of an error.
            try
            {
                var kr = getCalmeniaRepository(Terminalkarin);
                // The sleep loop runs on the thread pool so Thread.Sleep does not block the
                // request thread. It ends early as soon as WaitConnction becomes false.
                await Task.Run(() =>
                {
                    for (var j = 1; kr.WaitConnction && j <= 20; j++) { Thread.Sleep(200); }
                });
                // A connection that is still pending after the wait is only logged, and the
                // current StatusConnection is returned anyway.
                if (kr.WaitConnction)
                    __log.Warning("CONNECTION_STILL_PENDING");
                return __log.Result(kr.StatusConnection);
            }
            catch (Exception ex)
            {
                __log.Error("CAUGHT_EXCEPTION", ex);
                return __log.Result(false);
            }
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }

        [HttpPost("GetFactor")]
        public async Task<ObjectResult> GetFactorsFromCalmenia(string Shfac, [FromBody] TerminalSylaroInfoDTO Terminalkarin)
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.GetFactorsFromCalmenia", new { Shfac, Terminalkarin, traceId = HttpContext?.TraceIdentifier });
            try
            {

            // Registers the code-page encodings so that encodings outside the default set can be
            // obtained later in this request.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var kr = getCalmeniaRepository(Terminalkarin);

            // j is declared outside the lambda so the check below sees how far the loop got. If
            // the flag clears after 3 sleeps, j ends at 4 and the request continues. If it never
            // clears, j ends at 21.
            int j = 1;
            await Task.Run(() =>
            {
                for (; kr.WaitConnction && j <= 20; j++) { Thread.Sleep(200); }
            });

            // j can only exceed 20 when all 20 sleeps ran. That includes a flag that clears during
            // the last sleep, because the j <= 20 test ends the loop first.
            if (j > 20)
            {
                __log.Warning("CONNECTION_WAIT_TIMEOUT", new { attempts = j - 1, each_sleep_ms = 200 });
                return __log.Result(NotFound("خطا در ارتباط"));

            }

                // The repository call's result is not returned, and a successful call always
                // answers with an empty string body.
                await kr.GetFactorsFromCalmenia(Shfac, true);
            return __log.Result(Ok(""));
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }

        [HttpPost("GetProductListFromElvinix")]
        public async Task<ObjectResult> GetProductListFromElvinixCalmenia([FromBody] GetProductFromCalmeniaDTO getProductFromTarazokarin)
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.GetProductListFromElvinixCalmenia", new { getProductFromTarazokarin, traceId = HttpContext?.TraceIdentifier });
            try
            {

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var kr = getCalmeniaRepository(getProductFromTarazokarin);
            int j = 1;
            await Task.Run(() =>
            {
                for (; kr.WaitConnction && j <= 20; j++) { Thread.Sleep(200); }
            });
            if (j > 20)
            {
                __log.Warning("CONNECTION_WAIT_TIMEOUT", new { attempts = j - 1, each_sleep_ms = 200 });
                return __log.Result(NotFound("خطا در ارتباط"));
            }
            // Starts the fetch for the requested StartIndex and OffSet window. The repository
            // clears RunThread when it is done, and the loop below waits for that.
            await kr.GetProductFromCalmenia(getProductFromTarazokarin.StartIndex, getProductFromTarazokarin.OffSet);
            int i = 1;
            // Waits up to 9000 × 200 ms, which is 1,800 seconds or 30 minutes, for RunThread to
            // clear. i ends at 9001 only if all iterations ran.
            await Task.Run(() =>
            {
                for (; kr.RunThread && i <= 9000; i++) { Thread.Sleep(200); }
            });
            if (i > 9000)
            {
                __log.Warning("PRODUCT_WAIT_TIMEOUT", new { attempts = i - 1, each_sleep_ms = 200 });
                return __log.Result(NotFound("خطا در دريافت اقلام"));
            }
            // A null list after the wait gives 404 with a null body instead of an empty list.
            if (kr.ProductList == null)
                return __log.Result(NotFound(kr.ProductList));

            return __log.Result(Ok(kr.ProductList));
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }

        [HttpPost("ClearAndSendToElvinix")]
        public async Task<ObjectResult> ClearAndSendToElvinixCalmenia([FromBody] SendProductToCalmeniaDTO sendProductToTarazokarin)
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.ClearAndSendToElvinixCalmenia", new { sendProductToTarazokarin, traceId = HttpContext?.TraceIdentifier });
            try
            {

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var kr = getCalmeniaRepository(sendProductToTarazokarin);
            int j = 1;
            await Task.Run(() =>
            {
                for (; kr.WaitConnction && j <= 20; j++) { Thread.Sleep(200); }
            });
            if (j > 20)
            {
                __log.Warning("CONNECTION_WAIT_TIMEOUT", new { attempts = j - 1, each_sleep_ms = 200 });
                return __log.Result(NotFound("خطا در ارتباط"));
            }
            // The clear-then-send variant; SendToElvinix below sends without clearing first.
            await kr.ClearAndSendProductToCalmenia(sendProductToTarazokarin.ProductModels);

            // The OkResult becomes the value of an ObjectResult, so it is serialized as the
            // response body rather than producing an empty 200.
            return __log.Result(new ObjectResult(Ok()));
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }

        [HttpPost("SendToElvinix")]
        public async Task<ObjectResult> SendToElvinixCalmenia([FromBody] SendProductToCalmeniaDTO sendProductToTarazokarin)
        {
            using var __log = CalmeniaLogger.Begin("CalmeniaController.SendToElvinixCalmenia", new { sendProductToTarazokarin, traceId = HttpContext?.TraceIdentifier });
            try
            {

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var kr = getCalmeniaRepository(sendProductToTarazokarin);
            int j = 1;
            await Task.Run(() =>
            {
                for (; kr.WaitConnction && j <= 20; j++) { Thread.Sleep(200); }
            });
            if (j > 20)
            {
                __log.Warning("CONNECTION_WAIT_TIMEOUT", new { attempts = j - 1, each_sleep_ms = 200 });
                return __log.Result(NotFound("خطا در ارتباط"));
            }
            // Same wait-then-delegate steps as ClearAndSendToElvinix. Only the repository call
            // differs.
            await kr.SendProductToCalmenia(sendProductToTarazokarin.ProductModels);

            return __log.Result(new ObjectResult(Ok()));
            }
            catch (Exception ex)
            {
                __log.Error("UNHANDLED_EXCEPTION", ex);
                throw;
            }
        }
        
    }
}
