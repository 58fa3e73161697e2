/*
 * Bridges one TCP scale server to the rest of the service. Run creates a ThreadPoolTCPServer on
 * the configured port and subscribes private handlers that log each pool event and re-raise it as
 * a public event, while the public command methods forward requests to the same pool. Reported
 * factors are stored by a generated SQL batch that inserts each header and its items once, and the
 * factor is requested again when that fails. Connects start a background drain of unread factors;
 * disconnects replace this instance in CalmeniaService.Karins. A separate path sends framed
 * commands over serial ports or connection threads and polls a shared Delivered flag.
 */
using Newtonsoft.Json;
using ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI.Private;
using ServiceAPI.Elvinix.Repository;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{


	/// <summary>
	/// One instance owns one server. Its handlers are called from the pool's callbacks and the
	/// serial event thread, so fields such as Delivered, status, ClientList and ComPorts are read
	/// and written both from those threads and from the caller's thread.
	/// </summary>
	public class Calmenia
	{
		#region Prperty
		/// <summary>
		/// Port the server listens on. The constructor always overwrites this initial value, and
		/// its own default parameter is 8080.
		/// </summary>
		int _TcpPort = 8081;
		/// <summary>
		/// Terminal name this instance serves. It goes into log file names, is used as the scale
		/// name for the unread-factor drain, and is passed on when a replacement instance is built
		/// after a disconnect.
		/// </summary>
		private string ElvinixName;
		/// <summary>
		/// Read-only view of the listening port; it changes only through the constructor.
		/// </summary>
		public int tcpPort
		{
			get
			{
				return _TcpPort;
			}
		}
		/// <summary>
		/// Last wireless action requested; GetFactor sets it to "GetFactor".
		/// </summary>
		private string action = "";
		private string TempId = "0";
		/// <summary>
		/// Holds "readfactor" while GetLastFactor waits for its first reply, which makes
		/// _tpts_OnSendData capture the memory number from that reply. GetLastFactor resets it to
		/// empty on both outcomes.
		/// </summary>
		private string status = "";
		/// <summary>
		/// Memory number captured from the last reply received in readfactor mode, starting as "0".
		/// GetLastFactor passes it to DeliveredFactor.
		/// </summary>
		private string MemoryNumberReciveFactor = "0";
		public ConnectionType ConnectionType { get; set; }
		public string LogFilePath { get; set; }
		/// <summary>
		/// One entry per scale IP. ConnectCalmeniaClient adds or revives entries,
		/// DisconnectCalmeniaClient removes them, and _tpts_OnSendData uses each entry's Data to
		/// collect partial frames until a '$' arrives.
		/// </summary>
		public List<ClientModel> ClientList { get; set; }
		/// <summary>
		/// Handshake between SendData and _tpts_OnSendData: SendData clears it, sends, and polls
		/// until the receive side sets it. One flag serves every scale on this instance, so two
		/// sends running at once share it.
		/// </summary>
		private bool Delivered = false;
		private Thread thread;
		/// <summary>
		/// Created once by Run and reused after Stop. It is null until Run has executed, and every
		/// forwarding method below dereferences it.
		/// </summary>
		private ThreadPoolTCPServer CalmeniaThreadPool;
		/// <summary>
		/// Serial ports keyed by the scale IP string. OpenPort adds entries, and an entry's
		/// presence routes SendData to the serial path instead of a TCP connection thread.
		/// </summary>
		List<ScalePort> ComPorts = new List<ScalePort>();
		#endregion

		/// <summary>
		/// Only stores the settings and creates an empty ClientList; nothing listens until Start.
		/// </summary>
		public Calmenia(string elvinixName, ConnectionType connectionType = ConnectionType.Wireless, int port = 8080)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.Calmenia", new { elvinixName, connectionType, port });
			try
			{
				_TcpPort = port;
				ElvinixName = elvinixName;
				ConnectionType = connectionType;
				ClientList = new List<ClientModel>();
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Doubles single quotes so a value can sit inside the single-quoted literals of the
		/// generated SQL: it's becomes it''s. A null value stays null and is interpolated as empty
		/// text.
		/// </summary>
		private static string EscapeSql(object value)
		{
			return Convert.ToString(value)?.Replace("'", "''");
		}

		/// <summary>
		/// Stores a factor reported by a scale. It builds one batch that inserts the header and at
		/// most ProductCount items only when an identical header row is absent, wraps it in a named
		/// transaction, checks the totals and executes it. Any failure is logged and, when isFirst
		/// is true, the same memory number is requested again through the scale's
		/// CalmeniaRepository. Being async void, it returns to its caller at its first await, which
		/// only the retry path reaches.
		/// </summary>
		private async void CalmeniaOnGetFactorFromScale(string scalename, string scaleip, FactorModel factor, Guid ucguid, bool isFirst)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.CalmeniaOnGetFactorFromScale", new { scalename, scaleip, factor, ucguid, isFirst, ElvinixName, _TcpPort });
			try
			{
				string sqlQuery = "";
				try
				{
					#region Sql Query

					// The existence test compares all eleven header columns. A factor resent with
					// identical values inserts nothing, items included, while one differing in any
					// column becomes a new row. @@identity then holds the new header's key, which
					// every item row uses as FactorID.
					sqlQuery = $@" 
if(NOT EXISTS(select * from [dbo].[CalmeniaFactor] where 
[MemoryNumber]    = '{EscapeSql(factor.MemoryNumber)}'       and
[Time]            = '{EscapeSql(factor.Time)}'               and
[Date]            = '{EscapeSql(factor.Date)}'               and
[ScaleName]       = '{EscapeSql(factor.ScaleName)}'          and
[Cashier]         = '{EscapeSql(factor.Cashier)}'            and
[Number]          = '{EscapeSql(factor.Number)}'             and
[SumTotal]        = '{EscapeSql(factor.SumTotal)}'           and
[ProductCount]    = '{EscapeSql(factor.ProductCount)}'       and
[Tax]             = '{EscapeSql(factor.Tax)}'                and
[Off]             = '{EscapeSql(factor.Off)}'                and
[SumAll]          = '{EscapeSql(factor.SumAll)}'
) )
begin

INSERT INTO [dbo].[CalmeniaFactor]
           ([MemoryNumber]
           ,[Time]
           ,[Date]
           ,[ScaleName]
           ,[Cashier]
           ,[Number]
           ,[SumTotal]
           ,[ProductCount]
           ,[Tax]
           ,[Off]
           ,[SumAll])
     VALUES
           ('{EscapeSql(factor.MemoryNumber)}'
           ,'{EscapeSql(factor.Time)}'
           ,'{EscapeSql(factor.Date)}'
           ,'{EscapeSql(factor.ScaleName)}'
           ,'{EscapeSql(factor.Cashier)}'
           ,'{EscapeSql(factor.Number)}'
           ,'{EscapeSql(factor.SumTotal)}'
           ,'{EscapeSql(factor.ProductCount)}'
           ,'{EscapeSql(factor.Tax)}'
           ,'{EscapeSql(factor.Off)}'
           ,'{EscapeSql(factor.SumAll)}')

declare  @id_en bigint = @@identity;

";
					// Inserts at most ProductCount items: with ProductCount "2" and three items,
					// the third is skipped. A ProductCount that Convert.ToInt32 can't parse throws
					// here and takes the failure path below.
					int index = 1;
					foreach (var item in factor.Items)
					{
						if (index > Convert.ToInt32(factor.ProductCount)) break;
						sqlQuery += $@"

INSERT INTO [dbo].[CalmeniaFactorItem]
           ([MemoryNumber]
           ,[WeightOrCount]
           ,[UnitPrice]
           ,[Price]
           ,[ProductCode]
           ,[FactorID])
     VALUES
           ('{EscapeSql(item.MemoryNumber)}'
           ,'{EscapeSql(item.WeightOrCount)}'
           ,'{EscapeSql(item.UnitPrice)}'
           ,'{EscapeSql(item.Price)}'
           ,'{EscapeSql(item.ProductCode)}'
           ,@id_en)


";
						index++;
					}
					// Closes the block opened after the NOT EXISTS test, so the item inserts run
					// only together with the header insert.
					sqlQuery += @"

END
";
					// The transaction wrapper is prepended once the body is complete. Its name
					// joins scale name and memory number, so scale A with memory 15 gives T_A_15.
					sqlQuery = @"
declare @TransactionName nvarchar(500) = N'T_" + EscapeSql(factor.ScaleName) + @"_" + EscapeSql(factor.MemoryNumber) + @"';
begin try
begin transaction @TransactionName
" + sqlQuery;
					// On any error inside the batch the transaction is rolled back and RAISERROR
					// raises the original message again, so a header is not committed without its
					// items.
					sqlQuery += @"
commit transaction @TransactionName
end try
begin catch
ROLLBACK TRANSACTION @TransactionName
declare @ErrorMessage nvarchar(500)= ERROR_MESSAGE();
declare @ErrorSeverity nvarchar(500)= ERROR_SEVERITY();
declare @ErrorState nvarchar(500)= ERROR_STATE();
 RAISERROR (@ErrorMessage, -- Message text.
               @ErrorSeverity, -- Severity.
               @ErrorState -- State.
               );
end catch";
					#endregion

					// Trace files go under the application's base directory and are written only
					// while CalmeniaLogger is enabled.
					var path = Path.GetDirectoryName(AppContext.BaseDirectory);
					if (CalmeniaLogger.Enabled)
					{
						bool exists = Directory.Exists(path + @"\Test");
						if (!exists)
							Directory.CreateDirectory(path + @"\Test");
						// Per-scale trace of the factor with its declared and actual item counts
						// and the sum of the counted item prices, the same numbers the totals
						// check compares.
						using (StreamWriter _sw = File.AppendText(path + @"\Test\test_" + factor.ScaleName + ".txt"))
						{
							_sw.WriteLine(DateTime.Now.ToString("G"));
							_sw.WriteLine(factor.MemoryNumber + "_" + factor.ScaleName);
							_sw.WriteLine(@"======================================================");
							_sw.WriteLine($"factorProductCount:{factor.ProductCount} => factorItemCount:{factor.Items.Count()}");
							_sw.WriteLine(string.Join("", (factor.Items.Select(s => $@"'MemoryNumber:{s.MemoryNumber}', WeightOrCount:'{s.WeightOrCount}', UnitPrice:'{s.UnitPrice}', Price:'{s.Price}', ProductCode:'{s.ProductCode}'").ToList())));
							_sw.WriteLine(@"======================================================");
							_sw.WriteLine($@"SumTotal->{factor.SumTotal} ==== off->{factor.Off} ==== sumPriceitem->{factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => (Convert.ToDecimal(s.Price)))}");
							_sw.WriteLine(@"======================================================");
						}
					}

					// Accepts the factor when SumTotal, SumTotal minus Off, or SumTotal plus Off
					// equals the sum of the first ProductCount item prices. With SumTotal 1000,
					// Off 100 and items 600 and 300 the sum is 900, matching the second test; with
					// Off 0 all three tests reduce to the first. Values are parsed as decimals, so
					// an unparsable price or total throws and takes the failure path.
					if (Convert.ToDecimal(factor.SumTotal) == factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price))
						|| Convert.ToDecimal(factor.SumTotal) - Convert.ToDecimal(factor.Off) == factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price))
						|| Convert.ToDecimal(factor.SumTotal) + Convert.ToDecimal(factor.Off) == factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price)))
					{
						// SQL START
						__log.Note("SQL_EXECUTE_REQUEST", new { sqlQuery, factor });
						// Reached only after the totals check passes; repeated delivery of the
						// same factor is handled by the NOT EXISTS guard inside the batch.
						ToolBox.RunTaskExecuteNonQuery(sqlQuery);
						__log.Note("SQL_CALL_RETURNED", null);
						// SQL END
					}
					else
					{
						// Raised on a totals mismatch so the catch below logs it and, on a first
						// attempt, asks the scale again.
						throw new Exception($@"SolvoNor Test ==> (off->{factor.Off}) ({factor.SumTotal} != {factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price))})");
					}

					// Records the executed batch per scale in the Test folder created above.
					if (CalmeniaLogger.Enabled)
					{
						using (StreamWriter _sw = File.AppendText(path + @"\Test\test_Query_" + factor.ScaleName + ".txt"))
						{
							_sw.WriteLine(" sqlQuery " + factor.MemoryNumber + "_" + factor.ScaleName);
							_sw.WriteLine(@"======================================================");
							_sw.WriteLine(sqlQuery);
							_sw.WriteLine(@"======================================================");
							_sw.Dispose();
						}
					}
				}
				catch (Exception ex)
				{
					// Failure path for query building, the totals check or execution: the error
					// and the batch are logged first, then a first attempt fetches the factor
					// again.
					__log.Error("CAUGHT_EXCEPTION", ex);
					string logPath1 = Path.GetDirectoryName(AppContext.BaseDirectory);
					if (CalmeniaLogger.Enabled)
					{
						bool exists1 = Directory.Exists(logPath1 + @"\LogError");
						if (!exists1)
							Directory.CreateDirectory(logPath1 + @"\LogError");
						using (StreamWriter _sw = File.AppendText(logPath1 + @"\LogError\" + factor.MemoryNumber + "_" + factor.ScaleName + @"Query.txt"))
						{
							_sw.WriteLine(ex.ToString());
							_sw.WriteLine(@"sql ==================================================");
							_sw.WriteLine(sqlQuery);
							_sw.WriteLine(@"======================================================");
							_sw.Dispose();
						}
					}

					try
					{
						// Only calls with isFirst true ask again; the request made here passes
						// false to GetFactorsFromCalmenia.
						if (isFirst)
						{
							// calmeniaList holds tuples, so when no entry matches this IP,
							// FirstOrDefault gives a default tuple and the repository reads as
							// null, which the check below handles.
							Repository.CalmeniaRepository calmeniaRepository = CalmeniaService.calmeniaList.FirstOrDefault(f => f.ScaleIp == scaleip).CalmeniaRepository;
							if (calmeniaRepository == null)
							{
								// Builds a missing repository from the terminal with this IP.
								// Result blocks until the terminal list arrives, and First throws
								// when no terminal matches, which the catch below logs.
								var terminal = CalmeniaService.ReturnTerminalElvinix().Result.First(f => f.TerminalIP == scaleip);
								try
								{
									// A failing Add is only logged; the lookup after it then
									// yields null and the await throws into the catch below.
									CalmeniaService.calmeniaList.Add((new Repository.CalmeniaRepository(terminal), terminal.TerminalIP));
								}
								catch (Exception ex_)
								{
									__log.Error("CAUGHT_EXCEPTION", ex_);
									string logPath_0 = Path.GetDirectoryName(AppContext.BaseDirectory);
									if (CalmeniaLogger.Enabled)
									{
										bool exists_0 = Directory.Exists(logPath_0 + @"\LogError");
										if (!exists_0)
											Directory.CreateDirectory(logPath_0 + @"\LogError");
										using (StreamWriter _sw = File.AppendText(logPath_0 + @"\LogError\getCalmeniaRepository" + terminal.ElvinixName + ".txt"))
										{
											_sw.WriteLine(System.DateTime.Now.ToString("G"));
											_sw.WriteLine(ex_.ToString());
											_sw.Dispose();
										}
									}
								}
								calmeniaRepository = CalmeniaService.calmeniaList.FirstOrDefault(f => f.ScaleIp == scaleip).CalmeniaRepository;
							}
							// Requests this memory number again through the repository, with its
							// flag set to false.
							await calmeniaRepository.GetFactorsFromCalmenia(factor.MemoryNumber, false);
						}
					}
					catch (Exception ex1)
					{
						// Retry failures are only logged, together with the batch, under
						// LogError\GetFactor; nothing is rethrown from this path.
						__log.Error("CAUGHT_EXCEPTION", ex1);
						string logPath = Path.GetDirectoryName(AppContext.BaseDirectory);
						if (CalmeniaLogger.Enabled)
						{
							bool exists = Directory.Exists(logPath + @"\LogError\GetFactor");
							if (!exists)
								Directory.CreateDirectory(logPath + @"\LogError\GetFactor");
							using (StreamWriter _sw = File.AppendText(logPath + @"\LogError\GetFactor\" + factor.MemoryNumber + "_" + factor.ScaleName + @"Query.txt"))
							{
								_sw.WriteLine(ex1.ToString());
								_sw.WriteLine(@"sql ==================================================");
								_sw.WriteLine(sqlQuery);
								_sw.WriteLine(@"======================================================");
								_sw.Dispose();
							}
						}
					}
				}

			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Replaces this instance after a scale drops: it stops this server, waits 500 ms, removes
		/// the scale's entry from CalmeniaService.Karins, then adds and starts a new Calmenia with
		/// the same name and port. The new instance has its own empty ClientList.
		/// </summary>
		private void CalmeniaOnOnDisconnectCalmeniaClient(string scaleip, string scaleport)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.CalmeniaOnOnDisconnectCalmeniaClient", new { scaleip, scaleport, ElvinixName, _TcpPort });
			try
			{
				string path = Path.GetDirectoryName(AppContext.BaseDirectory);
				if (CalmeniaLogger.Enabled)
				{
					bool exists = Directory.Exists(path + @"\LogError");
					if (!exists)
						Directory.CreateDirectory(path + @"\LogError");
					using (StreamWriter _sw = File.AppendText(path + @"\LogError\DisconnectCalmeniaClient" + ElvinixName + ".txt"))
					{
						_sw.WriteLine(System.DateTime.Now.ToString("G"));
						_sw.WriteLine(scaleip + " -> " + scaleport);
						_sw.Dispose();
					}
				}
				// Stop releases this instance's listener; the pause lies between releasing the
				// port and the replacement binding the same one.
				Stop();
				System.Threading.Thread.Sleep(500);
				try
				{
					// A failure while removing the old entry is only logged, so the replacement is
					// still registered.
					CalmeniaService.Karins.Remove(CalmeniaService.Karins.FirstOrDefault(f => f.ScaleIp == scaleip));
				}
				catch (Exception ex)
				{
					__log.Error("CAUGHT_EXCEPTION", ex);
				}
				// Registered under the scale's IP. The lookup below takes the first entry for that
				// IP, which is the new one only when the removal above succeeded.
				CalmeniaService.Karins.Add((new Calmenia(ElvinixName, ConnectionType.Wireless, _TcpPort), scaleip));
				Calmenia calmenia = CalmeniaService.Karins.First(f => f.ScaleIp == scaleip).Calmenia;
				calmenia.Start();
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Logs the connection and starts draining unread factors from the scale. Exceptions from
		/// the drain are caught inside the task and appended to a LogError file when logging is
		/// enabled, so they do not reach the connection's thread.
		/// </summary>
		private void Calmenia_OnConnectCalmeniaClient(string scaleip, string scaleport)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.Calmenia_OnConnectCalmeniaClient", new { scaleip, scaleport, ElvinixName, _TcpPort });
			try
			{
				string path = Path.GetDirectoryName(AppContext.BaseDirectory);
				if (CalmeniaLogger.Enabled)
				{
					bool exists = Directory.Exists(path + @"\LogError");
					if (!exists)
						Directory.CreateDirectory(path + @"\LogError");
					using (StreamWriter _sw = File.AppendText(path + @"\LogError\ConnectCalmeniaClient" + ElvinixName + ".txt"))
					{
						_sw.WriteLine(System.DateTime.Now.ToString("G"));
						_sw.WriteLine(scaleip + " -> " + scaleport);
						_sw.Dispose();
					}
				}
				// Runs on a background task: this event fires on the connection's reader thread
				// before its read loop starts, and the drain needs that loop to handle each reply.
				System.Threading.Tasks.Task.Run(() =>
				{
					using var __drainLog = CalmeniaLogger.Begin("Calmenia.Calmenia_OnConnectCalmeniaClient.Drain", new { scaleip, ElvinixName, _TcpPort });
					try
					{
						// ElvinixName is passed as the scale name, so the drain addresses the
						// scale by this instance's terminal name.
						GetUnReadFactorsFromScale(ElvinixName, scaleip);
					}
					catch (Exception ex)
					{
						__drainLog.Error("CAUGHT_EXCEPTION", ex);
						if (CalmeniaLogger.Enabled)
						{
							using (StreamWriter _sw = File.AppendText(path + @"\LogError\GetUnReadFactorsFromScale" + ElvinixName + ".txt"))
							{
								_sw.WriteLine(System.DateTime.Now.ToString("G"));
								_sw.WriteLine(ex.ToString());
								_sw.Dispose();
							}
						}
					}
				});
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		#region Method
		/// <summary>
		/// Runs Run on a background thread, so the caller returns at once and the thread does not
		/// keep the process alive. CalmeniaThreadPool may still be null right after Start returns.
		/// </summary>
		public void Start()
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.Start", new { ElvinixName, _TcpPort });
			try
			{
				thread = new Thread(new ThreadStart(Run));
				thread.IsBackground = true;
				thread.Start();
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Clears the run flags on the pool and on each connection, closes the client sockets and
		/// thread listeners, then stops the main listener. The pool object is kept, so a later
		/// Start resumes it through the Flag branch in Run. Before any Run this does nothing.
		/// </summary>
		public void Stop()
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.Stop", new { ElvinixName, _TcpPort });
			try
			{
				if (CalmeniaThreadPool != null)
				{
					CalmeniaThreadPool.Flag = false;
					// Each connection is shut down before the main listener stops; a null client
					// or listener is skipped.
					CalmeniaThreadPool.connection.ForEach(f =>
					{
						f.Flag = false;
						f.Client?.Close();
						f.ThreadListener?.Stop();
					});
					CalmeniaThreadPool._listener.Stop();
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// On the first call it creates the pool, sets its port and subscribes every handler. On
		/// later calls, after Stop, it only sets Flag back to true, so handlers are never
		/// subscribed twice. Either way it then calls the pool's Start.
		/// </summary>
		private void Run()
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.Run", new { ElvinixName, _TcpPort });
			try
			{
				if (CalmeniaThreadPool == null)
				{
					CalmeniaThreadPool = new ThreadPoolTCPServer();
					CalmeniaThreadPool.TcpPort = _TcpPort;
					// Each pool event goes to a private handler below that logs it and re-raises
					// the matching public event; the factor, connect and disconnect handlers do
					// their own work first.
					CalmeniaThreadPool.OnGetFactorFromScale += GetFactorFromScale;
					CalmeniaThreadPool.OnGetProductFromScale += GetProductFromScale;
					CalmeniaThreadPool.OnConnectCalmeniaClient += ConnectCalmeniaClient;
					CalmeniaThreadPool.OnDisconnectCalmeniaClient += DisconnectCalmeniaClient;
					CalmeniaThreadPool.OnDeliveredProductToCalmeniaClient += DeliveredProductToCalmeniaClient;
					CalmeniaThreadPool.OnGetDisplayFromScale += GetDisplayFromScale;
					CalmeniaThreadPool.OnGetDateTime += GetDateTime;
					// The pool's enable and disable events carry only name and IP, so these
					// lambdas fill the handlers' dateTime parameter with null.
					CalmeniaThreadPool.OnEnablePassword += (scaleName, scaleIp) => EnablePassword(scaleName, scaleIp, null);
					CalmeniaThreadPool.OnDisablePassword += (scaleName, scaleIp) => DisablePassword(scaleName, scaleIp, null);
					CalmeniaThreadPool.OnChangePassword += ChangePassword;
					CalmeniaThreadPool.OnGetSerialNumber += GetSerialNumber;
					CalmeniaThreadPool.OnGetTimeClock += GetTimeClock;
					CalmeniaThreadPool.OnGetBlankMemoryNumber += GetBlankMemoryNumber;
					CalmeniaThreadPool.OnClearMemoryByNumber += ClearMemoryByNumber;
					CalmeniaThreadPool.OnGetDailySaleState += GetDailySaleState;
					CalmeniaThreadPool.OnGetOneProductFromScale += GetOneProduct;
					CalmeniaThreadPool.OnGetPhone1 += GetPhone1;
					CalmeniaThreadPool.OnGetPhone2 += GetPhone2;
					CalmeniaThreadPool.OnGetPhone3 += GetPhone3;
					CalmeniaThreadPool.OnGetHeaderLine1 += GetHeaderLine1;
					CalmeniaThreadPool.OnGetHeaderLine2 += GetHeaderLine2;
					CalmeniaThreadPool.OnGetFooterLine1 += GetFooterLine1;
					CalmeniaThreadPool.OnGetFooterLine2 += GetFooterLine2;
					CalmeniaThreadPool.OnClearAllMemory += ClearAllMemory;
				}
				else
				{
					CalmeniaThreadPool.Flag = true;
				}
				CalmeniaThreadPool.Start();
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		public delegate void OnGetOneProductFromScaleDelegate(string scaleName, string scaleIp, ProductModel product);
		public event OnGetOneProductFromScaleDelegate OnGetOneProductFromScale;
		/// <summary>
		/// Re-raises the pool's single-product reply. Like every relay below, it does nothing when
		/// no one subscribes, and an exception from a subscriber is logged and rethrown to the
		/// pool's caller.
		/// </summary>
		private void GetOneProduct(string scaleName, string scaleIp, ProductModel product)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetOneProduct", new { scaleName, scaleIp, product, ElvinixName, _TcpPort });
			try
			{
				OnGetOneProductFromScale?.Invoke(scaleName, scaleIp, product);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetPhone1ClientDelegate(string scaleName, string scaleIp, string phone);
		public event OnGetPhone1ClientDelegate OnGetPhone1;
		/// <summary>
		/// Private overload that receives the first phone value from the scale; the public
		/// two-argument GetPhone1 sends the request for it.
		/// </summary>
		private void GetPhone1(string scaleName, string scaleIp, string phone)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPhone1", new { scaleName, scaleIp, phone, ElvinixName, _TcpPort });
			try
			{
				OnGetPhone1?.Invoke(scaleName, scaleIp, phone);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetPhone2ClientDelegate(string scaleName, string scaleIp, string phone);
		public event OnGetPhone2ClientDelegate OnGetPhone2;
		/// <summary>
		/// Receives the second phone value; the public GetPhone2 is its request side.
		/// </summary>
		private void GetPhone2(string scaleName, string scaleIp, string phone)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPhone2", new { scaleName, scaleIp, phone, ElvinixName, _TcpPort });
			try
			{
				OnGetPhone2?.Invoke(scaleName, scaleIp, phone);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetPhone3ClientDelegate(string scaleName, string scaleIp, string phone);
		public event OnGetPhone3ClientDelegate OnGetPhone3;
		/// <summary>
		/// Receives the third phone value; the public GetPhone3 is its request side.
		/// </summary>
		private void GetPhone3(string scaleName, string scaleIp, string phone)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPhone3", new { scaleName, scaleIp, phone, ElvinixName, _TcpPort });
			try
			{
				OnGetPhone3?.Invoke(scaleName, scaleIp, phone);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetHeaderLine1ClientDelegate(string scaleName, string scaleIp, string headerLine);
		public event OnGetHeaderLine1ClientDelegate OnGetHeaderLine1;
		/// <summary>
		/// Receives the first header line as text; SetHeaderLine1 and the public GetHeaderLine1 are
		/// the outgoing side.
		/// </summary>
		private void GetHeaderLine1(string scaleName, string scaleIp, string headerLine)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetHeaderLine1", new { scaleName, scaleIp, headerLine, ElvinixName, _TcpPort });
			try
			{
				OnGetHeaderLine1?.Invoke(scaleName, scaleIp, headerLine);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetHeaderLine2ClientDelegate(string scaleName, string scaleIp, string headerLine);
		public event OnGetHeaderLine2ClientDelegate OnGetHeaderLine2;
		/// <summary>
		/// Receives the second header line; its outgoing side is SetHeaderLine2 and the public
		/// GetHeaderLine2.
		/// </summary>
		private void GetHeaderLine2(string scaleName, string scaleIp, string headerLine)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetHeaderLine2", new { scaleName, scaleIp, headerLine, ElvinixName, _TcpPort });
			try
			{
				OnGetHeaderLine2?.Invoke(scaleName, scaleIp, headerLine);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetFooterLine1ClientDelegate(string scaleName, string scaleIp, string footerLine);
		public event OnGetFooterLine1ClientDelegate OnGetFooterLine1;
		/// <summary>
		/// Receives the first footer line; its outgoing side is SetFooterLine1 and the public
		/// GetFooterLine1.
		/// </summary>
		private void GetFooterLine1(string scaleName, string scaleIp, string footerLine)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetFooterLine1", new { scaleName, scaleIp, footerLine, ElvinixName, _TcpPort });
			try
			{
				OnGetFooterLine1?.Invoke(scaleName, scaleIp, footerLine);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetFooterLine2ClientDelegate(string scaleName, string scaleIp, string footerLine);
		public event OnGetFooterLine2ClientDelegate OnGetFooterLine2;
		/// <summary>
		/// Receives the second footer line; its outgoing side is SetFooterLine2 and the public
		/// GetFooterLine2.
		/// </summary>
		private void GetFooterLine2(string scaleName, string scaleIp, string footerLine)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetFooterLine2", new { scaleName, scaleIp, footerLine, ElvinixName, _TcpPort });
			try
			{
				OnGetFooterLine2?.Invoke(scaleName, scaleIp, footerLine);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetDailySaleStateClientDelegate(string scaleName, string scaleIp, DailySaleStatus dailyStatus);
		public event OnGetDailySaleStateClientDelegate OnGetDailySaleState;
		/// <summary>
		/// Relays the daily sale state as the pool reports it; SetDailySaleState sends the same
		/// type.
		/// </summary>
		private void GetDailySaleState(string scaleName, string scaleIp, DailySaleStatus dailyStatus)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetDailySaleState", new { scaleName, scaleIp, dailyStatus, ElvinixName, _TcpPort });
			try
			{
				OnGetDailySaleState?.Invoke(scaleName, scaleIp, dailyStatus);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnClearMemoryByNumberClientDelegate(string scaleName, string scaleIp, string memoryNumber);
		public event OnClearMemoryByNumberClientDelegate OnClearMemoryByNumber;
		/// <summary>
		/// Relays a memory number reported by the pool for a clear; no local state changes.
		/// </summary>
		private void ClearMemoryByNumber(string scaleName, string scaleIp, string memoryNumber)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.ClearMemoryByNumber", new { scaleName, scaleIp, memoryNumber, ElvinixName, _TcpPort });
			try
			{
				OnClearMemoryByNumber?.Invoke(scaleName, scaleIp, memoryNumber);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnClearAllMemoryClientDelegate(string scaleName, string scaleIp);
		public event OnClearAllMemoryClientDelegate OnClearAllMemory;
		/// <summary>
		/// Relays a clear-all notice, which carries only the scale's name and IP.
		/// </summary>
		private void ClearAllMemory(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.ClearAllMemory", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				OnClearAllMemory?.Invoke(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetBlankMemoryNumberClientDelegate(string scaleName, string scaleIp, string blankMemoryNumber);
		public event OnGetBlankMemoryNumberClientDelegate OnGetBlankMemoryNumber;
		/// <summary>
		/// Relays a blank memory number as text; FindFirstBlankMemoryNumber sends the request with
		/// its starting number.
		/// </summary>
		private void GetBlankMemoryNumber(string scaleName, string scaleIp, string blankMemoryNumber)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetBlankMemoryNumber", new { scaleName, scaleIp, blankMemoryNumber, ElvinixName, _TcpPort });
			try
			{
				OnGetBlankMemoryNumber?.Invoke(scaleName, scaleIp, blankMemoryNumber);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnTimeClockCalmeniaClientDelegate(string scaleName, string scaleIp, string clock);
		public event OnTimeClockCalmeniaClientDelegate OnGetTimeClock;
		/// <summary>
		/// Relays the clock string exactly as the scale reports it, without parsing.
		/// </summary>
		private void GetTimeClock(string scaleName, string scaleIp, string clock)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetTimeClock", new { scaleName, scaleIp, clock, ElvinixName, _TcpPort });
			try
			{
				OnGetTimeClock?.Invoke(scaleName, scaleIp, clock);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetSerialNumberCalmeniaClientDelegate(string scaleName, string scaleIp, string serialNumber);
		public event OnGetSerialNumberCalmeniaClientDelegate OnGetSerialNumber;
		/// <summary>
		/// Relays the serial number as text; the public GetScaleSerialNumber sends the request.
		/// </summary>
		private void GetSerialNumber(string scaleName, string scaleIp, string serialNumber)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetSerialNumber", new { scaleName, scaleIp, serialNumber, ElvinixName, _TcpPort });
			try
			{
				OnGetSerialNumber?.Invoke(scaleName, scaleIp, serialNumber);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnChangePasswordCalmeniaClientDelegate(string scaleName, string scaleIp, string password);
		public event OnChangePasswordCalmeniaClientDelegate OnChangePassword;
		/// <summary>
		/// The password is masked in the log scope but passed unmasked to subscribers.
		/// </summary>
		private void ChangePassword(string scaleName, string scaleIp, string password)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.ChangePassword", new { scaleName, scaleIp, password = "***", ElvinixName, _TcpPort });
			try
			{
				OnChangePassword?.Invoke(scaleName, scaleIp, password);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnEnablePasswordCalmeniaClientDelegate(string scaleName, string scaleIp);
		public event OnEnablePasswordCalmeniaClientDelegate OnEnablePassword;
		/// <summary>
		/// dateTime is always null when called from Run's lambda and only goes into the log scope;
		/// subscribers receive just name and IP.
		/// </summary>
		private void EnablePassword(string scaleName, string scaleIp, string dateTime)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.EnablePassword", new { scaleName, scaleIp, dateTime, ElvinixName, _TcpPort });
			try
			{
				OnEnablePassword?.Invoke(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnDisablePasswordCalmeniaClientDelegate(string scaleName, string scaleIp);
		public event OnDisablePasswordCalmeniaClientDelegate OnDisablePassword;
		/// <summary>
		/// Same shape as EnablePassword: dateTime is only logged and subscribers receive name and
		/// IP.
		/// </summary>
		private void DisablePassword(string scaleName, string scaleIp, string dateTime)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.DisablePassword", new { scaleName, scaleIp, dateTime, ElvinixName, _TcpPort });
			try
			{
				OnDisablePassword?.Invoke(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public delegate void OnGetDateTimeCalmeniaClientDelegate(string scaleName, string scaleIp, string dateTime);
		public event OnGetDateTimeCalmeniaClientDelegate OnGetDateTime;
		/// <summary>
		/// Private three-argument overload that relays the reply; the public two-argument
		/// GetDateTime sends the request.
		/// </summary>
		private void GetDateTime(string scaleName, string scaleIp, string dateTime)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetDateTime", new { scaleName, scaleIp, dateTime, ElvinixName, _TcpPort });
			try
			{
				OnGetDateTime?.Invoke(scaleName, scaleIp, dateTime);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		public delegate void OnGetDisplayFromScaleDelegate(string scaleName, string scaleIp, string weight, string unitPrice, string totalPrice);
		public event OnGetDisplayFromScaleDelegate OnGetDisplayFromScale;
		/// <summary>
		/// Relays weight, unit price and total price as strings, exactly as the pool passes them.
		/// </summary>
		private void GetDisplayFromScale(string scaleName, string scaleIp, string weight, string unitPrice, string totalPrice)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetDisplayFromScale", new { scaleName, scaleIp, weight, unitPrice, totalPrice, ElvinixName, _TcpPort });
			try
			{
				OnGetDisplayFromScale?.Invoke(scaleName, scaleIp, weight, unitPrice, totalPrice);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		public delegate void OnGetFactorFromScaleDelegate(string scaleName, string scaleIp, FactorModel factor, Guid UcGuid, bool isFirst);
		public event OnGetFactorFromScaleDelegate OnGetFactorFromScale;
		/// <summary>
		/// Stores the factor first, then raises OnGetFactorFromScale. The store runs synchronously
		/// up to its first await, which only its retry path reaches, so subscribers can be notified
		/// while a retry is still pending.
		/// </summary>
		private void GetFactorFromScale(string scaleName, string scaleIp, FactorModel factor, Guid UcGuid, bool isFirst)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetFactorFromScale", new { scaleName, scaleIp, factor, UcGuid, isFirst, ElvinixName, _TcpPort });
			try
			{
				CalmeniaOnGetFactorFromScale(scaleName, scaleIp, factor, UcGuid, isFirst);
				OnGetFactorFromScale?.Invoke(scaleName, scaleIp, factor, UcGuid, isFirst);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		public delegate void OnGetProductFromScaleDelegate(string scaleName, string scaleIp, List<ProductModel> productList);
		public event OnGetProductFromScaleDelegate OnGetProductFromScale;
		/// <summary>
		/// Relays a whole product list; GetProductListFromScale sends the ranged request.
		/// </summary>
		private void GetProductFromScale(string scaleName, string scaleIp, List<ProductModel> productList)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetProductFromScale", new { scaleName, scaleIp, productList, ElvinixName, _TcpPort });
			try
			{
				OnGetProductFromScale?.Invoke(scaleName, scaleIp, productList);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		public delegate void OnDisconnectCalmeniaClientDelegate(string scaleIp, string scalePort);
		public event OnDisconnectCalmeniaClientDelegate OnDisconnectCalmeniaClient;
		/// <summary>
		/// Order matters: the replacement instance is created and started first, then subscribers
		/// are told, then the scale's connection thread is removed from the shared Connections list
		/// and its entry from this instance's ClientList. The client entry is removed only when a
		/// connection thread for the IP exists, and only if both IP and port match.
		/// </summary>
		private void DisconnectCalmeniaClient(string address, string port)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.DisconnectCalmeniaClient", new { address, port, ElvinixName, _TcpPort });
			try
			{
				CalmeniaOnOnDisconnectCalmeniaClient(address, port);
				OnDisconnectCalmeniaClient?.Invoke(address, port);
				var connectionThread = Connections.ListcConnectionThreads.FirstOrDefault(con => con.scaleIp.Equals(address));
				if (connectionThread != null)
				{
					Connections.ListcConnectionThreads.Remove(connectionThread);
					ClientList.RemoveAll(r => r.Ip == address && r.Port == port);
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}


		public delegate void OnDeliveredProductToCalmeniaClientDelegate(string scaleName, string scaleIp, ProductModel product);
		public event OnDeliveredProductToCalmeniaClientDelegate OnDeliveredProductToCalmeniaClient;
		/// <summary>
		/// Relays the pool's notice that a product reached the scale.
		/// </summary>
		private void DeliveredProductToCalmeniaClient(string scaleName, string scaleIp, ProductModel product)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.DeliveredProductToCalmeniaClient", new { scaleName, scaleIp, product, ElvinixName, _TcpPort });
			try
			{
				OnDeliveredProductToCalmeniaClient?.Invoke(scaleName, scaleIp, product);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}


		public delegate void OnConnectCalmeniaClientDelegate(string scaleIp, string scalePort);
		public event OnConnectCalmeniaClientDelegate OnConnectCalmeniaClient;
		/// <summary>
		/// Keeps one ClientList entry per IP: a new IP gets a Live entry with empty name and data,
		/// while a known IP has its port refreshed and is marked Live again, keeping any buffered
		/// Data. Then the unread-factor drain is started and subscribers are told.
		/// </summary>
		private void ConnectCalmeniaClient(string scaleIp, string scalePort)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.ConnectCalmeniaClient", new { scaleIp, scalePort, ElvinixName, _TcpPort });
			try
			{
				ClientModel client = ClientList.FirstOrDefault(c => c.Ip == scaleIp);
				if (client == null)
				{
					client = new ClientModel() { Ip = scaleIp, Port = scalePort, Name = "", Data = "", Status = ClientStatus.Live };
					ClientList.Add(client);
					__log.Note("CLIENT_ADDED", client);
				}
				else
				{
					client.Port = scalePort;
					client.Status = ClientStatus.Live;
					__log.Note("CLIENT_UPDATED", client);
				}
				__log.Note("CONNECTED_CLIENTS", new { count = ClientList.Count, list = ClientList });

				Calmenia_OnConnectCalmeniaClient(scaleIp, scalePort);
				OnConnectCalmeniaClient?.Invoke(scaleIp, scalePort);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		private delegate void AddToListdelegate(string address, string port);
		private delegate void RemoveFromListBoxdelegate(string address, string port);
		private delegate void AddToListBoxdelegate(string address, string port, string data);
		#endregion

		#region Public Method
		/// <summary>
		/// This and the public commands below only forward to the pool; replies come back through
		/// the pool's events, not as return values. Each throws NullReferenceException, logged and
		/// rethrown, if called before Run has created the pool.
		/// </summary>
		public void SendProductListToScale(string scaleName, string scaleIp, List<ProductModel> productList)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SendProductListToScale", new { scaleName, scaleIp, productList, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SendProductListToScale(scaleName, scaleIp, productList);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// startIndex and offset are passed on as strings, unchanged and unvalidated.
		/// </summary>
		public void GetProductListFromScale(string scaleName, string scaleIp, string startIndex, string offset)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetProductListFromScale", new { scaleName, scaleIp, startIndex, offset, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetProductListFromScale(scaleName, scaleIp, startIndex, offset);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// The factor event carries the same UcGuid and isFirst parameters, and isFirst there
		/// decides whether a failed store asks the scale again.
		/// </summary>
		public void GetOneFactorsFromScale(string scaleName, string scaleIp, string memoryNumber, Guid UcGuid, bool isFirst)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetOneFactorsFromScale", new { scaleName, scaleIp, memoryNumber, UcGuid, isFirst, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetOneFactorsFromScale(scaleName, scaleIp, memoryNumber, UcGuid, isFirst);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Also started in the background by the connect handler for every new connection.
		/// </summary>
		public void GetUnReadFactorsFromScale(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetUnReadFactorsFromScale", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetUnReadFactorsFromScale(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Requests the current display; the reply arrives through GetDisplayFromScale.
		/// </summary>
		public void GetDisplayInfo(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetDisplayInfo", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetDisplayInfo(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetDateTime(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetDateTime", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetDateTime(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Request side of the disable; the reply is relayed by the private three-argument
		/// DisablePassword.
		/// </summary>
		public void DisablePassword(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.DisablePassword", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.DisablePassword(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void EnablePassword(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.EnablePassword", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.EnablePassword(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// The password is masked only in the log scope; the pool receives it as given.
		/// </summary>
		public void SetPassword(string scaleName, string scaleIp, string password)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetPassword", new { scaleName, scaleIp, password = "***", ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetPassword(scaleName, scaleIp, password);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetPassword(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPassword", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetPassword(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Request side; the serial number comes back through GetSerialNumber.
		/// </summary>
		public void GetScaleSerialNumber(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetScaleSerialNumber", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetScaleSerialNumber(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetPhone1(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPhone1", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetPhone1(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetPhone2(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPhone2", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetPhone2(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetPhone3(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetPhone3", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetPhone3(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetHeaderLine1(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetHeaderLine1", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetHeaderLine1(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetHeaderLine2(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetHeaderLine2", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetHeaderLine2(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetFooterLine1(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetFooterLine1", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetFooterLine1(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetFooterLine2(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetFooterLine2", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetFooterLine2(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Sends the phone text unchanged; no length or format check is made here.
		/// </summary>
		public void SetPhone1(string scaleName, string scaleIp, string Phone1)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetPhone1", new { scaleName, scaleIp, Phone1, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetPhone1(scaleName, scaleIp, Phone1);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void SetPhone2(string scaleName, string scaleIp, string Phone2)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetPhone2", new { scaleName, scaleIp, Phone2, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetPhone2(scaleName, scaleIp, Phone2);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void SetPhone3(string scaleName, string scaleIp, string Phone3)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetPhone3", new { scaleName, scaleIp, Phone3, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetPhone3(scaleName, scaleIp, Phone3);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void SetHeaderLine1(string scaleName, string scaleIp, string HeaderLine1)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetHeaderLine1", new { scaleName, scaleIp, HeaderLine1, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetHeaderLine1(scaleName, scaleIp, HeaderLine1);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void SetHeaderLine2(string scaleName, string scaleIp, string HeaderLine2)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetHeaderLine2", new { scaleName, scaleIp, HeaderLine2, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetHeaderLine2(scaleName, scaleIp, HeaderLine2);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void SetFooterLine1(string scaleName, string scaleIp, string FooterLine1)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetFooterLine1", new { scaleName, scaleIp, FooterLine1, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetFooterLine1(scaleName, scaleIp, FooterLine1);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void SetFooterLine2(string scaleName, string scaleIp, string FooterLine2)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetFooterLine2", new { scaleName, scaleIp, FooterLine2, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetFooterLine2(scaleName, scaleIp, FooterLine2);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Passes the DailySaleStatus value through unchanged.
		/// </summary>
		public void SetDailySaleState(string scaleName, string scaleIp, DailySaleStatus State)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetDailySaleState", new { scaleName, scaleIp, State, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetDailySaleState(scaleName, scaleIp, State);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void GetProductByMemoryNumber(string scaleName, string scaleIp, string memoryNumber)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetProductByMemoryNumber", new { scaleName, scaleIp, memoryNumber, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.GetProductByMemoryNumber(scaleName, scaleIp, memoryNumber);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// Targets one memory number on the addressed scale.
		/// </summary>
		public void ClearProductFromScaleByMemoryNumber(string scaleName, string scaleIp, string MemoryNumber)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.ClearProductFromScaleByMemoryNumber", new { scaleName, scaleIp, MemoryNumber, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.ClearProductFromScaleByMemoryNumber(scaleName, scaleIp, MemoryNumber);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		public void ClearAllProductFromMemory(string scaleName, string scaleIp)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.ClearAllProductFromMemory", new { scaleName, scaleIp, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.ClearAllProductFromMemory(scaleName, scaleIp);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		/// <summary>
		/// The search start is passed as text; the result comes back through GetBlankMemoryNumber.
		/// </summary>
		public void FindFirstBlankMemoryNumber(string scaleName, string scaleIp, string startMemoryNumberFrom)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.FindFirstBlankMemoryNumber", new { scaleName, scaleIp, startMemoryNumberFrom, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.FindFirstBlankMemoryNumber(scaleName, scaleIp, startMemoryNumberFrom);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Joins the parts as year/month/day_hour:minut without padding, so hour 9 and minute 5 end
		/// in _9:5.
		/// </summary>
		public void SetRealTimeClock(string scaleName, string scaleIp, string year, string month, string day, string hour, string minut)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SetRealTimeClock", new { scaleName, scaleIp, year, month, day, hour, minut, ElvinixName, _TcpPort });
			try
			{
				CalmeniaThreadPool.SetRealTimeClock(scaleName, scaleIp, (year + "/" + month + "/" + day + "_" + hour + ":" + minut));
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}


		#endregion


		#region Wireless
		public bool GetFactor(string ScaleName, string ScaleIp, string ScalePort, string MemoryNumber)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetFactor", new { ScaleName, ScaleIp, ScalePort, MemoryNumber, ElvinixName, _TcpPort });
			try
			{
				action = "GetFactor";
				try
				{
					string Data = "@S" + ScaleName + ",I200,A" + MemoryNumber + ",D0,$";
					SendData(Data, ScaleIp, ScalePort);
					return __log.Result<bool>(true);
				}
				catch (Exception ex)
				{
					__log.Error("CAUGHT_EXCEPTION", ex);
					return __log.Result<bool>(false);
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Same frame layout with code I204. As in GetFactor, the result ignores whether a reply
		/// arrived.
		/// </summary>
		public bool DeliveredFactor(string ScaleName, string MemoryNumber, string ScaleIp, string ScalePort)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.DeliveredFactor", new { ScaleName, MemoryNumber, ScaleIp, ScalePort, ElvinixName, _TcpPort });
			try
			{
				try
				{
					string Data = "@S" + ScaleName + ",I204,A" + MemoryNumber + ",D0,$";
					SendData(Data, ScaleIp, ScalePort);
					return __log.Result<bool>(true);
				}
				catch (Exception ex)
				{
					__log.Error("CAUGHT_EXCEPTION", ex);
					return __log.Result<bool>(false);
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Sends I206 with status set to readfactor, so the reply's memory number is captured into
		/// MemoryNumberReciveFactor, then sends I204 for that number. It returns false only when
		/// the first send gets no reply within SendData's wait; the I204 send's result is not
		/// checked.
		/// </summary>
		public bool GetLastFactor(string ScaleNumber, string ScaleIp, string ScalePort)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.GetLastFactor", new { ScaleNumber, ScaleIp, ScalePort, ElvinixName, _TcpPort });
			try
			{
				status = "readfactor";
				string Data = "@S" + ScaleNumber + ",I206,A0,D0,$";
				if (this.SendData(Data, ScaleIp, ScalePort))
				{
					this.DeliveredFactor(ScaleNumber, MemoryNumberReciveFactor, ScaleIp, ScalePort);
				}
				else
				{
					status = "";
					return __log.Result<bool>(false);
				}
				status = "";
				return __log.Result<bool>(true);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Routes Data to the serial port registered for ScaleIp, or else to a connection thread
		/// with that IP and port, logs it, then polls Delivered every 100 ms. After 60 polls, about
		/// six seconds, it returns false; a send failure inside the try also returns false.
		/// </summary>
		private bool SendData(string Data, string ScaleIp, string ScalePort)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.SendData", new { Data, ScaleIp, ScalePort, ElvinixName, _TcpPort });
			try
			{
				// Cleared before sending so a flag left from an earlier exchange is not taken as
				// this send's reply.
				Delivered = false;

				try
				{
					if (ComPorts.Where(cp => cp.Ip.Equals(ScaleIp)).Count() > 0)
					{
						WritePort(ScaleIp, Data);
					}
					else
					{
						// When several threads match, the last one added is used; none matching
						// gives null and a NullReferenceException, which the catch turns into
						// false.
						Connections.ListcConnectionThreads.LastOrDefault(c => c.scaleIp.Equals(ScaleIp) && c.ThisPort.Equals(ScalePort)).OnSendDataToClient(Data);
					}
					CreateLog(Data, ScaleIp, "To");
					int WaitTime = 0;
					while (!Delivered)
					{
						Thread.Sleep(100);
						WaitTime++;
						if (WaitTime == 60)
						{
							__log.Warning("LEGACY_RESPONSE_TIMEOUT", new { ScaleIp, ScalePort, Data, WaitTime });
							return __log.Result<bool>(false);
						}
					}
					Delivered = false;
				}
				catch (Exception ex)
				{
					__log.Error("CAUGHT_EXCEPTION", ex);
					return __log.Result<bool>(false);
				}
				return __log.Result<bool>(true);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		private string AcceptConnectet(string Data)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.AcceptConnectet", new { Data, ElvinixName, _TcpPort });
			try
			{
				return __log.Result<string>(Data.Substring(Data.IndexOf('S') + 1, Data.IndexOf(',') - Data.IndexOf('S') - 1));
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Registers ScalePort as the serial port name for ScaleIp unless the IP already has an
		/// entry, in which case the existing port is kept. A closed port is opened, switched to
		/// code page 1256 and wired to port_DataReceived. Returns false when opening fails, leaving
		/// the entry registered.
		/// </summary>
		public bool OpenPort(string ScaleIp, string ScalePort)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.OpenPort", new { ScaleIp, ScalePort, ElvinixName, _TcpPort });
			try
			{
				if (ComPorts.Where(cp => cp.Ip.Equals(ScaleIp)).Count() == 0)
				{
					ComPorts.Add(new ScalePort()
					{
						Ip = ScaleIp,
						Port = new SerialPort(ScalePort),
						Data = "",
						flag = false
					});
				}
				try
				{
					if (!ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.IsOpen)
					{
						ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.Open();
						ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.Encoding = Encoding.GetEncoding(1256);
						ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
					}
					return __log.Result<bool>(true);
				}
				catch (Exception ex)
				{
					__log.Error("CAUGHT_EXCEPTION", ex);
					return __log.Result<bool>(false);
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Writes to the first port registered for the IP; an unregistered IP throws, which
		/// SendData turns into false.
		/// </summary>
		private void WritePort(string ScaleIp, string Data)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.WritePort", new { ScaleIp, Data, ElvinixName, _TcpPort });
			try
			{
				__log.Note("SERIAL_TX", new { ScaleIp, Data });
				ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.Write(Data);
				__log.Note("SERIAL_WRITE_RETURNED", null);
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Handles incoming text for an address. Replies containing I204, I254, I255 or I252 only
		/// set Delivered. Other text is cut at the first NUL and appended to the client's Data;
		/// once a chunk holds '$' the whole buffer is taken and cleared, then an I9 frame sets
		/// Delivered and is parsed, while other frames set Delivered only in readfactor mode.
		/// </summary>
		private void _tpts_OnSendData(string address, string port, string data)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia._tpts_OnSendData", new { address, port, data, ElvinixName, _TcpPort });
			try
			{
				// Serial data arrives in pieces: a piece without '$' is kept in the port buffer
				// and handling waits for the rest, then the whole buffer is processed.
				if (ComPorts.Where(cp => cp.Ip.Equals(address)).Count() > 0)
				{
					ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data += data;
					if (!ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data.Contains("$"))
					{
						__log.Note("EARLY_RETURN", null);

						return;
					}
					else
					{
						data = ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data;
					}
				}
				// These are substring tests on the whole text, so a code appearing anywhere in a
				// frame counts as an acknowledgement.
				if (data.Contains("I204"))
				{
					Delivered = true;
				}
				else if (data.Contains("I254"))
				{
					Delivered = true;
				}
				else if (data.Contains("I255"))
				{
					Delivered = true;
				}
				else if (data.Contains("I252"))
				{
					Delivered = true;
				}
				else
				{
					try
					{
						// Text after the first NUL is dropped: "ab\0cd" becomes "ab".
						if (data.Contains("\0"))
							data = data.Substring(0, data.IndexOf("\0"));
						// With no ClientList entry for the address this throws; the error is
						// logged and handling continues with the local chunk only.
						ClientList.FirstOrDefault(cli => cli.Ip.Equals(address)).Data += data;
					}
					catch (Exception ex)
					{
						__log.Error("CAUGHT_EXCEPTION", ex);
					}
					if (data.Contains("$"))
					{
						try
						{
							data = ClientList.FirstOrDefault(cli => cli.Ip.Equals(address)).Data;
							ClientList.FirstOrDefault(cli => cli.Ip.Equals(address)).Data = "";
						}
						catch (Exception ex)
						{
							__log.Error("CAUGHT_EXCEPTION", ex);
						}
						// Parsing example: "@S1,I9,D[a][b],$" yields address "1", and after
						// stripping framing and joining brackets the text "S1,I9,Da,b,", of which
						// the part after 'D' minus its last character is "a,b".
						if (data.Contains("I9"))
						{
							Delivered = true;
							string _address = data.Substring(data.IndexOf('S') + 1, data.IndexOf(',') - data.IndexOf('S') - 1);
							data = data.Replace("@", "").Replace("$", "").Replace("\r", "").Replace("\n", "").Replace("][", ",").Replace("[", "").Replace("]", "");
							data = data.Substring(data.IndexOf('D') + 1, data.Length - data.IndexOf('D') - 2);
						}
						else
						{
							data = data.Replace("@", "").Replace("$", "").Replace("\r", "").Replace("\n", "");
							if (status == "readfactor")
							{
								// Takes the text before the first comma, so "7,..." yields "7". A
								// reply without a comma throws in Substring.
								MemoryNumberReciveFactor = data.Substring(0, data.IndexOf(","));
								Delivered = true;
							}
						}
					}
				}
				// The serial buffer is emptied after every handled frame, acknowledgement or not.
				if (ComPorts.Where(cp => cp.Ip.Equals(address)).Count() > 0)
				{
					ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data = "";
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}

		/// <summary>
		/// Reads whatever is buffered on every open registered port, not only the one that raised
		/// the event, and passes each piece to _tpts_OnSendData with an empty port. It runs on the
		/// serial event thread while SendData may be polling on another.
		/// </summary>
		private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			using var __log = CalmeniaLogger.Begin("Calmenia.port_DataReceived", new { sender = sender?.GetType().FullName, e = e?.GetType().FullName, ElvinixName, _TcpPort });
			try
			{
				foreach (var Item in ComPorts)
				{
					if (ComPorts.FirstOrDefault(cp => cp.Ip.Equals(Item.Ip)).Port.IsOpen)
					{
						_tpts_OnSendData(Item.Ip, "", ComPorts.FirstOrDefault(cp => cp.Ip.Equals(Item.Ip)).Port.ReadExisting());
					}
				}
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
		#endregion

		/// <summary>
		/// Formatting and saving logs
		/// </summary>
		/// <param name="Data"></param>
		public void CreateLog(string Data, string ScaleIp, String FromTo = "To")
		{
			// Returns before opening a logger scope, so nothing is logged or written while logging
			// is disabled.
			if (!CalmeniaLogger.Enabled)
				return;
			using var __log = CalmeniaLogger.Begin("Calmenia.CreateLog", new { Data, ScaleIp, FromTo, ElvinixName, _TcpPort });
			try
			{
				string filePath;
				// One file per direction and month. The month isn't padded, so month 3 appends "3"
				// and month 11 appends "11" right after the year. Only the file is created, so the
				// Log folder under LogFilePath must already exist.
				filePath = LogFilePath + @"\Log\" + FromTo + "_" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + ".txt";
				if (!File.Exists(filePath))
				{
					File.Create(filePath).Dispose();
				}
				StreamWriter sw = new StreamWriter(filePath, true, Encoding.UTF8);
				sw.WriteLine(DateTime.Now.ToString() + " " + ScaleIp + " " + Data);
				sw.Close();
			}
			catch (System.Exception ex__)
			{
				__log.Error("UNHANDLED_EXCEPTION", ex__);
				throw;
			}
		}
	}
}
