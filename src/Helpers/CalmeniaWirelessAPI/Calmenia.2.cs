using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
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
    public class Calmenia
    {
        int _TcpPort = 8081;


        public int tcpPort
        {
            get
            {
                return _TcpPort;
            }
        }

        #region constructor

        
        string ElvinixName = "";

        public Calmenia(string elvinixName, ConnectionType connectionType = ConnectionType.Wireless, int port = 8080)
        {
            this._TcpPort = port;
            this.ElvinixName = elvinixName;
            this.ConnectionType = connectionType;
            this.ClientList = new List<ClientModel>();
        }

        #endregion constructor

        #region delegate

        #region GetOneProductFromScale

        public delegate void OnGetOneProductFromScaleDelegate(string scaleName, string scaleIp, ProductModel product);

        public event OnGetOneProductFromScaleDelegate OnGetOneProductFromScale;

        private void GetOneProduct(string scaleName, string scaleIp, ProductModel product)
        {
            if (this.OnGetOneProductFromScale != null)
            {
                this.OnGetOneProductFromScale(scaleName, scaleIp, product);
            }
        }

        #endregion GetOneProductFromScale

        #region GetPhone1

        public delegate void OnGetPhone1ClientDelegate(string scaleName, string scaleIp, string phone);

        public event OnGetPhone1ClientDelegate OnGetPhone1;

        private void GetPhone1(string scaleName, string scaleIp, string phone)
        {
            if (this.OnGetPhone1 != null)
            {
                this.OnGetPhone1(scaleName, scaleIp, phone);
            }
        }

        #endregion GetPhone1

        #region GetPhone2

        public delegate void OnGetPhone2ClientDelegate(string scaleName, string scaleIp, string phone);

        public event OnGetPhone2ClientDelegate OnGetPhone2;

        private void GetPhone2(string scaleName, string scaleIp, string phone)
        {
            if (this.OnGetPhone2 != null)
            {
                this.OnGetPhone2(scaleName, scaleIp, phone);
            }
        }

        #endregion GetPhone2

        #region GetPhone3

        public delegate void OnGetPhone3ClientDelegate(string scaleName, string scaleIp, string phone);

        public event OnGetPhone3ClientDelegate OnGetPhone3;

        private void GetPhone3(string scaleName, string scaleIp, string phone)
        {
            if (this.OnGetPhone3 != null)
            {
                this.OnGetPhone3(scaleName, scaleIp, phone);
            }
        }

        #endregion GetPhone3

        #region GetHeaderLine1

        public delegate void OnGetHeaderLine1ClientDelegate(string scaleName, string scaleIp, string headerLine);

        public event OnGetHeaderLine1ClientDelegate OnGetHeaderLine1;

        private void GetHeaderLine1(string scaleName, string scaleIp, string headerLine)
        {
            if (this.OnGetHeaderLine1 != null)
            {
                this.OnGetHeaderLine1(scaleName, scaleIp, headerLine);
            }
        }

        #endregion GetHeaderLine1

        #region GetHeaderLine2

        public delegate void OnGetHeaderLine2ClientDelegate(string scaleName, string scaleIp, string headerLine);

        public event OnGetHeaderLine2ClientDelegate OnGetHeaderLine2;

        private void GetHeaderLine2(string scaleName, string scaleIp, string headerLine)
        {
            if (this.OnGetHeaderLine2 != null)
            {
                this.OnGetHeaderLine2(scaleName, scaleIp, headerLine);
            }
        }

        #endregion GetHeaderLine2

        #region GetFooterLine1

        public delegate void OnGetFooterLine1ClientDelegate(string scaleName, string scaleIp,string footerLine);

        public event OnGetFooterLine1ClientDelegate OnGetFooterLine1;

        private void GetFooterLine1(string scaleName, string scaleIp, string footerLine)
        {
            if (this.OnGetFooterLine1 != null)
            {
                this.OnGetFooterLine1(scaleName, scaleIp, footerLine);
            }
        }

        #endregion GetFooterLine1

        #region GetFooterLine2

        public delegate void OnGetFooterLine2ClientDelegate(string scaleName, string scaleIp, string footerLine);

        public event OnGetFooterLine2ClientDelegate OnGetFooterLine2;

        private void GetFooterLine2(string scaleName, string scaleIp, string footerLine)
        {
            if (this.OnGetFooterLine2 != null)
            {
                this.OnGetFooterLine2(scaleName, scaleIp, footerLine);
            }
        }

        #endregion GetFooterLine2

        #region GetDailySaleState

        public delegate void OnGetDailySaleStateClientDelegate(string scaleName, string scaleIp, DailySaleStatus dailyStatus);

        public event OnGetDailySaleStateClientDelegate OnGetDailySaleState;

        private void GetDailySaleState(string scaleName, string scaleIp, DailySaleStatus dailyStatus)
        {
            if (this.OnGetDailySaleState != null)
            {
                this.OnGetDailySaleState(scaleName, scaleIp, dailyStatus);
            }
        }

        #endregion GetDailySaleState

        #region ClearMemoryByNumber

        public delegate void OnClearMemoryByNumberClientDelegate(string scaleName, string scaleIp, string memoryNumber);

        public event OnClearMemoryByNumberClientDelegate OnClearMemoryByNumber;

        private void ClearMemoryByNumber(string scaleName, string scaleIp, string memoryNumber)
        {
            if (this.OnClearMemoryByNumber != null)
            {
                this.OnClearMemoryByNumber(scaleName, scaleIp, memoryNumber);
            }
        }

        #endregion ClearMemoryByNumber

        #region ClearAllMemory

        public delegate void OnClearAllMemoryClientDelegate(string scaleName, string scaleIp);

        public event OnClearAllMemoryClientDelegate OnClearAllMemory;

        private void ClearAllMemory(string scaleName, string scaleIp)
        {
            if (this.OnClearAllMemory != null)
            {
                this.OnClearAllMemory(scaleName, scaleIp);
            }
        }

        #endregion ClearAllMemory

        #region GetBlankMemoryNumber

        public delegate void OnGetBlankMemoryNumberClientDelegate(string scaleName, string scaleIp, string blankMemoryNumber);

        public event OnGetBlankMemoryNumberClientDelegate OnGetBlankMemoryNumber;

        private void GetBlankMemoryNumber(string scaleName, string scaleIp, string blankMemoryNumber)
        {
            if (this.OnGetBlankMemoryNumber != null)
            {
                this.OnGetBlankMemoryNumber(scaleName, scaleIp, blankMemoryNumber);
            }
        }

        #endregion GetBlankMemoryNumber

        #region TimeClock

        public delegate void OnTimeClockCalmeniaClientDelegate(string scaleName, string scaleIp, string clock);

        public event OnTimeClockCalmeniaClientDelegate OnGetTimeClock;

        private void GetTimeClock(string scaleName, string scaleIp, string clock)
        {
            if (this.OnGetTimeClock != null)
            {
                this.OnGetTimeClock(scaleName, scaleIp, clock);
            }
        }

        #endregion TimeClock

        #region GetSerialNumber

        public delegate void OnGetSerialNumberCalmeniaClientDelegate(string scaleName, string scaleIp, string serialNumber);

        public event OnGetSerialNumberCalmeniaClientDelegate OnGetSerialNumber;

        private void GetSerialNumber(string scaleName, string scaleIp, string serialNumber)
        {
            if (this.OnGetSerialNumber != null)
            {
                this.OnGetSerialNumber(scaleName, scaleIp, serialNumber);
            }
        }

        #endregion GetSerialNumber

        #region ChangePassword

        public delegate void OnChangePasswordCalmeniaClientDelegate(string scaleName, string scaleIp, string password);

        public event OnChangePasswordCalmeniaClientDelegate OnChangePassword;

        private void ChangePassword(string scaleName, string scaleIp, string password)
        {
            if (this.OnChangePassword != null)
            {
                this.OnChangePassword(scaleName, scaleIp, password);
            }
        }

        #endregion ChangePassword

        #region EnablePassword

        public delegate void OnEnablePasswordCalmeniaClientDelegate(string scaleName, string scaleIp);

        public event OnEnablePasswordCalmeniaClientDelegate OnEnablePassword;

        private void EnablePassword(string scaleName, string scaleIp, string dateTime)
        {
            if (this.OnEnablePassword != null)
            {
                this.OnEnablePassword(scaleName, scaleIp);
            }
        }

        #endregion EnablePassword

        #region DisablePassword

        public delegate void OnDisablePasswordCalmeniaClientDelegate(string scaleName, string scaleIp);

        public event OnDisablePasswordCalmeniaClientDelegate OnDisablePassword;

        private void DisablePassword(string scaleName, string scaleIp, string dateTime)
        {
            if (this.OnDisablePassword != null)
            {
                this.OnDisablePassword(scaleName, scaleIp);
            }
        }

        #endregion DisablePassword

        #region GetDateTime

        public delegate void OnGetDateTimeCalmeniaClientDelegate(string scaleName, string scaleIp, string dateTime);

        public event OnGetDateTimeCalmeniaClientDelegate OnGetDateTime;

        private void GetDateTime(string scaleName, string scaleIp, string dateTime)
        {
            if (this.OnGetDateTime != null)
            {
                this.OnGetDateTime(scaleName, scaleIp, dateTime);
            }
        }

        #endregion GetDateTime

        #region Display

        public delegate void OnGetDisplayFromScaleDelegate(string scaleName, string scaleIp, string weight, string unitPrice, string totalPrice);

        public event OnGetDisplayFromScaleDelegate OnGetDisplayFromScale;

        private void GetDisplayFromScale(string scaleName, string scaleIp, string weight, string unitPrice, string totalPrice)
        {
            if (this.OnGetDisplayFromScale != null)
            {
                this.OnGetDisplayFromScale(scaleName, scaleIp, weight, unitPrice, totalPrice);
            }
        }

        #endregion Display

        #region GetFactor

        public delegate void OnGetFactorFromScaleDelegate(string scaleName, string scaleIp, FactorModel factor, Guid UcGuid, bool isFirst);

        public event OnGetFactorFromScaleDelegate OnGetFactorFromScale;

        private void GetFactorFromScale(string scaleName, string scaleIp, FactorModel factor, Guid UcGuid, bool isFirst)
        {
            CalmeniaOnGetFactorFromScale(scaleName, scaleIp, factor, UcGuid, isFirst);
            if (this.OnGetFactorFromScale != null)
            {
                this.OnGetFactorFromScale(scaleName, scaleIp, factor, UcGuid, isFirst);
            }
        }

        private static string SqlValue(object value)
        {
            return Convert.ToString(value)?.Replace("'", "''");
        }

        private async void CalmeniaOnGetFactorFromScale(string scalename, string scaleip, FactorModel factor, Guid ucguid, bool isFirst)
        {
            string sqlQuery = "";

            try
            {
                sqlQuery = $@" 
if(NOT EXISTS(select * from [dbo].[CalmeniaFactor] where 
[MemoryNumber]    = '{SqlValue(factor.MemoryNumber)}'       and
[Time]            = '{SqlValue(factor.Time)}'               and
[Date]            = '{SqlValue(factor.Date)}'               and
[ScaleName]       = '{SqlValue(factor.ScaleName)}'          and
[Cashier]         = '{SqlValue(factor.Cashier)}'            and
[Number]          = '{SqlValue(factor.Number)}'             and
[SumTotal]        = '{SqlValue(factor.SumTotal)}'           and
[ProductCount]    = '{SqlValue(factor.ProductCount)}'       and
[Tax]             = '{SqlValue(factor.Tax)}'                and
[Off]             = '{SqlValue(factor.Off)}'                and
[SumAll]          = '{SqlValue(factor.SumAll)}'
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
           ('{SqlValue(factor.MemoryNumber)}'
           ,'{SqlValue(factor.Time)}'
           ,'{SqlValue(factor.Date)}'
           ,'{SqlValue(factor.ScaleName)}'
           ,'{SqlValue(factor.Cashier)}'
           ,'{SqlValue(factor.Number)}'
           ,'{SqlValue(factor.SumTotal)}'
           ,'{SqlValue(factor.ProductCount)}'
           ,'{SqlValue(factor.Tax)}'
           ,'{SqlValue(factor.Off)}'
           ,'{SqlValue(factor.SumAll)}')

declare  @id_en bigint = @@identity;

";

                int i = 1;
                foreach (var item in factor.Items)
                {
                    if (i > Convert.ToInt32(factor.ProductCount))
                        break;

                    sqlQuery += $@"

INSERT INTO [dbo].[CalmeniaFactorItem]
           ([MemoryNumber]
           ,[WeightOrCount]
           ,[UnitPrice]
           ,[Price]
           ,[ProductCode]
           ,[FactorID])
     VALUES
           ('{SqlValue(item.MemoryNumber)}'
           ,'{SqlValue(item.WeightOrCount)}'
           ,'{SqlValue(item.UnitPrice)}'
           ,'{SqlValue(item.Price)}'
           ,'{SqlValue(item.ProductCode)}'
           ,@id_en)


";
                    i++;
                }

                sqlQuery += @"

END
";

                sqlQuery = @"
begin try
" + sqlQuery;

                sqlQuery += $@"
end try
begin catch
declare @TranName nvarchar(500)= N'T_{SqlValue(factor.ScaleName)}_{SqlValue(factor.MemoryNumber)}';
ROLLBACK TRANSACTION @TranName
declare @ErrorMessage nvarchar(500)= ERROR_MESSAGE();
declare @ErrorSeverity nvarchar(500)= ERROR_SEVERITY();
declare @ErrorState nvarchar(500)= ERROR_STATE();
 RAISERROR (@ErrorMessage, -- Message text.
               @ErrorSeverity, -- Severity.
               @ErrorState -- State.
               );
end catch";

                string serial_time = Path.GetDirectoryName(System.AppContext.BaseDirectory);

                bool exists = System.IO.Directory.Exists(serial_time + "\\" + "Test");

                if (!exists)
                    System.IO.Directory.CreateDirectory(serial_time + "\\" + "Test");

                using (StreamWriter logPath = File.AppendText(serial_time + "\\" + "Test" + "\\" + "test_" + factor.ScaleName + ".txt"))
                {
                    logPath.WriteLine(DateTime.Now.ToString("G"));
                    logPath.WriteLine(factor.MemoryNumber + "_" + factor.ScaleName);
                    logPath.WriteLine("======================================================");
                    logPath.WriteLine($"factorProductCount:{factor.ProductCount} => factorItemCount:{factor.Items.Count()}");
                    logPath.WriteLine(string.Join("", factor.Items.Select(s => $"'MemoryNumber:{s.MemoryNumber}', WeightOrCount:'{s.WeightOrCount}', UnitPrice:'{s.UnitPrice}', Price:'{s.Price}', ProductCode:'{s.ProductCode}'").ToList()) ?? "");
                    logPath.WriteLine("======================================================");
                    logPath.WriteLine($"SumTotal->{factor.SumTotal} ==== off->{factor.Off} ==== sumPriceitem->{factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price))}");
                    logPath.WriteLine("======================================================");
                }

                if (Convert.ToDecimal(factor.SumTotal) == factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price)) || Convert.ToDecimal(factor.SumTotal) - Convert.ToDecimal(factor.Off) == factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price)) || Convert.ToDecimal(factor.SumTotal) + Convert.ToDecimal(factor.Off) == factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price)))
                {
                    ToolBox.RunTaskExecuteNonQuery(sqlQuery);
                }
                else
                {
                    throw new Exception($"Jordan Test ==> (off->{factor.Off}) ({factor.SumTotal} != {factor.Items.Take(Convert.ToInt32(factor.ProductCount)).Sum(s => Convert.ToDecimal(s.Price))})");
                }

                using (StreamWriter logPath = File.AppendText(serial_time + "\\" + "Test" + "\\" + "test_Query_" + factor.ScaleName + ".txt"))
                {
                    logPath.WriteLine(" sqlQuery " + factor.MemoryNumber + "_" + factor.ScaleName);
                    logPath.WriteLine("======================================================");
                    logPath.WriteLine(sqlQuery);
                    logPath.WriteLine("======================================================");

                    logPath.Dispose();
                }
            }
            catch (Exception ex)
            {
                string logPath1 = Path.GetDirectoryName(System.AppContext.BaseDirectory);

                bool exists = System.IO.Directory.Exists(logPath1 + "\\" + "LogError");

                if (!exists)
                    System.IO.Directory.CreateDirectory(logPath1 + "\\" + "LogError");

                using (StreamWriter sw = File.AppendText(logPath1 + "\\" + "LogError" + "\\" + factor.MemoryNumber + "_" + factor.ScaleName + "Query.txt"))
                {
                    sw.WriteLine(ex.ToString());
                    sw.WriteLine("sql ==================================================");
                    sw.WriteLine(sqlQuery);
                    sw.WriteLine("======================================================");
                    sw.Dispose();
                }

                try
                {
                    if (isFirst)
                    {
                        var connection = CalmeniaService.calmeniaList.FirstOrDefault(f => f.ip == scaleip).calmeniaRepository;
                        if (connection == null)
                        {
                            var calmeniaTerminal = (CalmeniaService.ReturnTerminalElvinix()).Result.First(f => f.TerminalIP == scaleip);

                            try
                            {
                                CalmeniaService.calmeniaList.Add((new CalmeniaRepository(calmeniaTerminal), calmeniaTerminal.TerminalIP));
                            }
                            catch (Exception ss)
                            {
                                var logPath2 = Path.GetDirectoryName(System.AppContext.BaseDirectory);

                                var exists2 = System.IO.Directory.Exists(logPath2 + "\\" + "LogError");

                                if (!exists2)
                                    System.IO.Directory.CreateDirectory(logPath2 + "\\" + "LogError");

                                using (StreamWriter sw = File.AppendText(logPath2 + "\\" + "LogError" + "\\" + "getCalmeniaRepository" + calmeniaTerminal.ElvinixName + ".txt"))
                                {
                                    sw.WriteLine(DateTime.Now.ToString("G"));
                                    sw.WriteLine(ss.ToString());
                                    sw.Dispose();
                                }
                            }

                            connection = CalmeniaService.calmeniaList.FirstOrDefault(f => f.ip == scaleip).calmeniaRepository;
                        }

                        await connection.GetFactorsFromCalmenia(factor.MemoryNumber, false);
                    }
                }
                catch (Exception ss)
                {
                    var exists2 = System.IO.Directory.Exists(logPath1 + "\\" + "LogError" + "\\" + "GetFactor");

                    if (!exists2)
                        System.IO.Directory.CreateDirectory(logPath1 + "\\" + "LogError" + "\\" + "GetFactor");

                    using (StreamWriter sw = File.AppendText(logPath1 + "\\" + "LogError" + "\\" + "GetFactor" + "\\" + factor.MemoryNumber + "_" + factor.ScaleName + "Query.txt"))
                    {
                        sw.WriteLine(ss.ToString());
                        sw.WriteLine("sql ==================================================");
                        sw.WriteLine(sqlQuery);
                        sw.WriteLine("======================================================");
                        sw.Dispose();
                    }

                    return;
                }
            }
        }

        #endregion GetFactor

        #region DisconnectCalmeniaClient

        public delegate void OnDisconnectCalmeniaClientDelegate(string scaleIp, string scalePort);

        public event OnDisconnectCalmeniaClientDelegate OnDisconnectCalmeniaClient;

        private void DisconnectCalmeniaClient(string address, string port)
        {

            CalmeniaOnOnDisconnectCalmeniaClient(address, port);
            if (this.OnDisconnectCalmeniaClient != null)
            {
                this.OnDisconnectCalmeniaClient(address, port);
            }

            var findClient = Connections.ListcConnectionThreads.FirstOrDefault(con => con.scaleIp.Equals(address));

            if (findClient != null)
            {
                Connections.ListcConnectionThreads.Remove(findClient);
                ClientList.RemoveAll(r => r.Ip == address && r.Port == port);
            }
        }
        private void CalmeniaOnOnDisconnectCalmeniaClient(string scaleip, string scaleport)
        {
            var serial_time = Path.GetDirectoryName(System.AppContext.BaseDirectory);

            bool exists = System.IO.Directory.Exists(serial_time + "\\" + "LogError");

            if (!exists)
                System.IO.Directory.CreateDirectory(serial_time + "\\" + "LogError");

            using (StreamWriter sw = File.AppendText(serial_time + "\\" + "LogError" + "\\" + "DisconnectCalmeniaClient" + ElvinixName + ".txt"))
            {
                sw.WriteLine(DateTime.Now.ToString("G"));
                sw.WriteLine(scaleip + " -> " + scaleport);
                sw.Dispose();
            }

            Stop();
            Thread.Sleep(500);

            try
            {
                CalmeniaService.Karins.Remove(CalmeniaService.Karins.FirstOrDefault(f=>f.ip==scaleip));
            }
            catch
            { }

            CalmeniaService.Karins.Add((new Calmenia(this.ElvinixName, ConnectionType.Wireless, Convert.ToInt32(scaleport)), scaleip));
            var connection = CalmeniaService.Karins.First(f => f.ip == scaleip).calmenia;
            connection.Start();
        }
        #endregion DisconnectCalmeniaClient

        #region DeliveredProductToScale

        public delegate void OnDeliveredProductToCalmeniaClientDelegate(string scaleName, string scaleIp, ProductModel product);

        public event OnDeliveredProductToCalmeniaClientDelegate OnDeliveredProductToCalmeniaClient;

        private void DeliveredProductToCalmeniaClient(string scaleName, string scaleIp, ProductModel product)
        {
            if (this.OnDeliveredProductToCalmeniaClient != null)
            {
                this.OnDeliveredProductToCalmeniaClient(scaleName, scaleIp, product);
            }
        }

        #endregion DeliveredProductToScale

        #region GetProductFromCalmenia

        public delegate void OnGetProductFromScaleDelegate(string scaleName, string scaleIp, List<ProductModel> productList);

        public event OnGetProductFromScaleDelegate OnGetProductFromScale;

        private void GetProductFromScale(string scaleName, string scaleIp, List<ProductModel> productList)
        {
            if (this.OnGetProductFromScale != null)
            {
                this.OnGetProductFromScale(scaleName, scaleIp, productList);
            }
        }

        #endregion GetProductFromCalmenia

        #region ConnectCalmeniaClient

        public delegate void OnConnectCalmeniaClientDelegate(string scaleIp, string scalePort);

        public event OnConnectCalmeniaClientDelegate OnConnectCalmeniaClient;

        private void ConnectCalmeniaClient(string scaleIp, string scalePort)
        {
            Calmenia_OnConnectCalmeniaClient(scaleIp, scalePort);
            if (this.OnConnectCalmeniaClient != null)
            {
                this.OnConnectCalmeniaClient(scaleIp, scalePort);
            }

            int sameLive = ClientList.Where(clientList => clientList.Equals(scaleIp)).ToList().Count;
            if (sameLive == 0)
            {
                ClientList.Add(new ClientModel()
                {
                    Ip = scaleIp,
                    Name = "",
                    Data = "",
                    Port = scalePort,
                    Status = ClientStatus.Live
                });
            }
            else if (sameLive == 1)
            {
                ClientList.FirstOrDefault(clientList => clientList.Equals(scaleIp)).Ip = scaleIp;
                ClientList.FirstOrDefault(clientList => clientList.Equals(scaleIp)).Port = scalePort;
                ClientList.FirstOrDefault(clientList => clientList.Equals(scaleIp)).Status = ClientStatus.Live;
            }
        }

        private void Calmenia_OnConnectCalmeniaClient(string scaleip, string scaleport)
        {
            var serial_time = Path.GetDirectoryName(System.AppContext.BaseDirectory);

            bool exists = System.IO.Directory.Exists(serial_time + "\\" + "LogError");

            if (!exists)
                System.IO.Directory.CreateDirectory(serial_time + "\\" + "LogError");

            using (StreamWriter sw = File.AppendText(serial_time + "\\" + "LogError" + "\\" + "ConnectCalmeniaClient" + ElvinixName + ".txt"))
            {
                sw.WriteLine(DateTime.Now.ToString("G"));
                sw.WriteLine(scaleip + " -> " + scaleport);
                sw.Dispose();
            }

            try
            {
                GetUnReadFactorsFromScale(ElvinixName, scaleip);
            }
            catch (Exception qq)
            {
                using (StreamWriter sw = File.AppendText(serial_time + "\\" + "LogError" + "\\" + "GetUnReadFactorsFromScale" + ElvinixName + ".txt"))
                {
                    sw.WriteLine(DateTime.Now.ToString("G"));
                    sw.WriteLine(qq.ToString());
                    sw.Dispose();
                }
            }
        }

        #endregion ConnectCalmeniaClient

        #endregion delegate

        #region function Calmenia

        public void Start()
        {
            thread = new Thread(Run);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (CalmeniaThreadPool != null)
            {
                CalmeniaThreadPool.Flag = false;

                CalmeniaThreadPool.connection.ForEach((f) =>
                {
                    f.Flag = false;

                    f.Client?.Close();
                    f.ThreadListener?.Stop();
                });
                CalmeniaThreadPool._client.Stop();
            }
        }

        private Thread thread;
        private ThreadPoolTCPServer CalmeniaThreadPool;

        public ConnectionType ConnectionType { get; set; }

        public string LogFilePath { get; set; }

        public List<ClientModel> ClientList { get; set; }

        private void Run()
        {
            if (CalmeniaThreadPool == null)
            {
                CalmeniaThreadPool = new ThreadPoolTCPServer();
                CalmeniaThreadPool.TcpPort = this._TcpPort;

                CalmeniaThreadPool.OnGetFactorFromScale += new ThreadPoolTCPServer.OnGetFactorFromScaleDelegate(GetFactorFromScale);
                CalmeniaThreadPool.OnGetProductFromScale += new ThreadPoolTCPServer.OnGetProductFromScaleDelegate(GetProductFromScale);
                CalmeniaThreadPool.OnConnectCalmeniaClient += new ThreadPoolTCPServer.OnConnectCalmeniaClientDelegate(ConnectCalmeniaClient);
                CalmeniaThreadPool.OnDisconnectCalmeniaClient += new ThreadPoolTCPServer.OnDisconnectCalmeniaClientDelegate(DisconnectCalmeniaClient);
                CalmeniaThreadPool.OnDeliveredProductToCalmeniaClient += new ThreadPoolTCPServer.OnDeliveredProductToCalmeniaClientDelegate(DeliveredProductToCalmeniaClient);
                CalmeniaThreadPool.OnGetDisplayFromScale += new ThreadPoolTCPServer.OnGetDisplayFromScaleDelegate(GetDisplayFromScale);
                CalmeniaThreadPool.OnGetDateTime += new ThreadPoolTCPServer.OnGetDateTimeCalmeniaClientDelegate(GetDateTime);
                CalmeniaThreadPool.OnEnablePassword += new ThreadPoolTCPServer.OnEnablePasswordCalmeniaClientDelegate(EnablePassword);
                CalmeniaThreadPool.OnDisablePassword += new ThreadPoolTCPServer.OnDisablePasswordCalmeniaClientDelegate(DisablePassword);
                CalmeniaThreadPool.OnChangePassword += new ThreadPoolTCPServer.OnChangePasswordCalmeniaClientDelegate(ChangePassword);
                CalmeniaThreadPool.OnGetSerialNumber += new ThreadPoolTCPServer.OnGetSerialNumberCalmeniaClientDelegate(GetSerialNumber);
                CalmeniaThreadPool.OnGetTimeClock += new ThreadPoolTCPServer.OnTimeClockCalmeniaClientDelegate(GetTimeClock);
                CalmeniaThreadPool.OnGetBlankMemoryNumber += new ThreadPoolTCPServer.OnGetBlankMemoryNumberClientDelegate(GetBlankMemoryNumber);
                CalmeniaThreadPool.OnClearMemoryByNumber += new ThreadPoolTCPServer.OnClearMemoryByNumberClientDelegate(ClearMemoryByNumber);
                CalmeniaThreadPool.OnGetDailySaleState += new ThreadPoolTCPServer.OnGetDailySaleStateClientDelegate(GetDailySaleState);
                CalmeniaThreadPool.OnGetOneProductFromScale += new ThreadPoolTCPServer.OnGetOneProductFromScaleDelegate(GetOneProduct);
                CalmeniaThreadPool.OnGetPhone1 += new ThreadPoolTCPServer.OnGetPhone1ClientDelegate(GetPhone1);
                CalmeniaThreadPool.OnGetPhone2 += new ThreadPoolTCPServer.OnGetPhone2ClientDelegate(GetPhone2);
                CalmeniaThreadPool.OnGetPhone3 += new ThreadPoolTCPServer.OnGetPhone3ClientDelegate(GetPhone3);
                CalmeniaThreadPool.OnGetHeaderLine1 += new ThreadPoolTCPServer.OnGetHeaderLine1ClientDelegate(GetHeaderLine1);
                CalmeniaThreadPool.OnGetHeaderLine2 += new ThreadPoolTCPServer.OnGetHeaderLine2ClientDelegate(GetHeaderLine2);
                CalmeniaThreadPool.OnClearAllMemory += new ThreadPoolTCPServer.OnClearAllMemoryClientDelegate(ClearAllMemory);
            }
            else
            {
                CalmeniaThreadPool.Flag = true;
            }

            CalmeniaThreadPool.Start();
        }

        public void SendProductListToScale(string scaleName, string scaleIp, List<ProductModel> productList)
        {
            CalmeniaThreadPool.SendProductListToScale(scaleName, scaleIp, productList);
        }

        public void GetProductListFromScale(string scaleName, string scaleIp, string startIndex, string offset)
        {
            CalmeniaThreadPool.GetProductListFromScale(scaleName, scaleIp, startIndex, offset);
        }

        public void GetOneFactorsFromScale(string scaleName, string scaleIp, string memoryNumber, Guid UcGuid, bool isFirst)
        {
            CalmeniaThreadPool.GetOneFactorsFromScale(scaleName, scaleIp, memoryNumber, UcGuid, isFirst);
        }

        public void GetUnReadFactorsFromScale(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetUnReadFactorsFromScale(scaleName, scaleIp);
        }

        public void GetDisplayInfo(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetDisplayInfo(scaleName, scaleIp);
        }
        public void GetDateTime(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetDateTime(scaleName, scaleIp);
        }

        public void DisablePassword(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.DisablePassword(scaleName, scaleIp);
        }

        public void EnablePassword(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.EnablePassword(scaleName, scaleIp);
        }

        public void SetPassword(string scaleName, string scaleIp, string password)
        {
            CalmeniaThreadPool.SetPassword(scaleName, scaleIp, password);
        }

        public void GetPassword(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetPassword(scaleName, scaleIp);
        }

        public void GetScaleSerialNumber(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetScaleSerialNumber(scaleName, scaleIp);
        }

        public void GetPhone1(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetPhone1(scaleName, scaleIp);
        }

        public void GetPhone2(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetPhone2(scaleName, scaleIp);
        }

        public void GetPhone3(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetPhone3(scaleName, scaleIp);
        }

        public void GetHeaderLine1(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetHeaderLine1(scaleName, scaleIp);
        }

        public void GetHeaderLine2(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetHeaderLine2(scaleName, scaleIp);
        }

        public void GetFooterLine1(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetFooterLine1(scaleName, scaleIp);
        }

        public void GetFooterLine2(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.GetFooterLine2(scaleName, scaleIp);
        }

        public void SetPhone1(string scaleName, string scaleIp, string Phone1)
        {
            CalmeniaThreadPool.SetPhone1(scaleName, scaleIp, Phone1);
        }

        public void SetPhone2(string scaleName, string scaleIp, string Phone2)
        {
            CalmeniaThreadPool.SetPhone2(scaleName, scaleIp, Phone2);
        }

        public void SetPhone3(string scaleName, string scaleIp, string Phone3)
        {
            CalmeniaThreadPool.SetPhone3(scaleName, scaleIp, Phone3);
        }

        public void SetHeaderLine1(string scaleName, string scaleIp, string HeaderLine1)
        {
            CalmeniaThreadPool.SetHeaderLine1(scaleName, scaleIp, HeaderLine1);
        }

        public void SetHeaderLine2(string scaleName, string scaleIp, string HeaderLine2)
        {
            CalmeniaThreadPool.SetHeaderLine2(scaleName, scaleIp, HeaderLine2);
        }

        public void SetFooterLine1(string scaleName, string scaleIp, string FooterLine1)
        {
            CalmeniaThreadPool.SetFooterLine1(scaleName, scaleIp, FooterLine1);
        }

        public void SetFooterLine2(string scaleName, string scaleIp, string FooterLine2)
        {
            CalmeniaThreadPool.SetFooterLine2(scaleName, scaleIp, FooterLine2);
        }

        public void SetDailySaleState(string scaleName, string scaleIp, DailySaleStatus State)
        {
            CalmeniaThreadPool.SetDailySaleState(scaleName, scaleIp, State);
        }

        public void GetProductByMemoryNumber(string scaleName, string scaleIp, string memoryNumber)
        {
            CalmeniaThreadPool.GetProductByMemoryNumber(scaleName, scaleIp, memoryNumber);
        }

        public void ClearProductFromScaleByMemoryNumber(string scaleName, string scaleIp, string MemoryNumber)
        {
            CalmeniaThreadPool.ClearProductFromScaleByMemoryNumber(scaleName, scaleIp, MemoryNumber);
        }

        public void ClearAllProductFromMemory(string scaleName, string scaleIp)
        {
            CalmeniaThreadPool.ClearAllProductFromMemory(scaleName, scaleIp);
        }

        public void FindFirstBlankMemoryNumber(string scaleName, string scaleIp, string startMemoryNumberFrom)
        {
            CalmeniaThreadPool.FindFirstBlankMemoryNumber(scaleName, scaleIp, startMemoryNumberFrom);
        }

        public void SetRealTimeClock(string scaleName, string scaleIp, string year, string month, string day, string hour, string minut)
        {
            CalmeniaThreadPool.SetRealTimeClock(scaleName, scaleIp, year + "/" + month + "/" + day + "_" + hour + ":" + minut);
        }

        private delegate void AddToListBoxdelegate(string address, string port, string data);

        private delegate void AddToListdelegate(string address, string port);

        private delegate void RemoveFromListBoxdelegate(string address, string port);

        private List<ScalePort> ComPorts = new List<ScalePort>();

        public void CreateLog(string Data, string ScaleIp, string FromTo = "To")
        {
            var logPath = this.LogFilePath + "\\" + "Log" + "\\" + FromTo + "_" + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString() + ".txt";
            if (!File.Exists(logPath))
            {
                File.Create(logPath).Dispose();
            }
            System.IO.StreamWriter file = new System.IO.StreamWriter(logPath, true, Encoding.UTF8);
            file.WriteLine(DateTime.Now.ToString() + " " + ScaleIp + " " + Data);

            file.Close();
        }

        bool Delivered = false;

        private bool SendData(string Data, string ScaleIp, string ScalePort)
        {
            Delivered = false;
            try
            {
                if (ComPorts.Where(cp => cp.Ip.Equals(ScaleIp)).Count() > 0)
                    WritePort(ScaleIp, Data);
                else
                    Connections.ListcConnectionThreads.LastOrDefault(c => c.scaleIp.Equals(ScaleIp) && c.ThisPort.Equals(ScalePort)).OnSendDataToClient(Data);

                CreateLog(Data, ScaleIp);

                int i = 0;
                while (!Delivered)
                {
                    Thread.Sleep(100);
                    i++;
                    if (i == 60)
                        return false;
                }
                Delivered = false;
            }
            catch (Exception)
            {
            }
            return true;
        }

        private string AcceptConnectet(string Data)
        {
            string ProductCode = Data.Substring(Data.IndexOf("S") + 1, Data.IndexOf(",") - Data.IndexOf("S") - 1);
            return ProductCode;
        }

        string action = "";

        string TempId = "0";
        private void _tpts_OnSendData(string address, string port, string data)
        {
            if (ComPorts.Where(cp => cp.Ip.Equals(address)).Count() > 0)
            {
                ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data += data;
                if (ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data.Contains("$") == true)
                    data = ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data;
                else
                    return;
            }

            if (data.Contains("I204"))
            {
                Delivered = true;
            }

            if (data.Contains("I254"))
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
                    data = data.Substring(0, data.IndexOf('\0'));
                    ClientList.FirstOrDefault(cli => cli.Ip.Equals(address)).Data += data;
                }
                catch
                {
                }
                if (data.Contains("$") == true)
                {
                    try
                    {
                        data = ClientList.FirstOrDefault(cli => cli.Ip.Equals(address)).Data;
                        ClientList.FirstOrDefault(cli => cli.Ip.Equals(address)).Data = "";
                    }
                    catch
                    {
                    }
                    if (data.Contains("I9"))
                    {
                        Delivered = true;
                        string ProductCode = data.Substring(data.IndexOf("S") + 1, data.IndexOf(",") - data.IndexOf("S") - 1);
                        data = data.Replace("@", "").Replace("$", "").Replace("\r", "").Replace("\n", "").Replace("][", ",").Replace("[", "").Replace("]", "");
                        data = data.Substring(data.IndexOf("D") + 1, data.Length - data.IndexOf("D") - 2);
                    }
                    else
                    {
                        data = data.Replace("@", "").Replace("$", "").Replace("\r", "").Replace("\n", "");
                        if (status == "readfactor")
                        {
                            MemoryNumberReciveFactor = data.Substring(0, data.IndexOf(","));
                            Delivered = true;
                        }
                    }
                }
            }
            if (ComPorts.Where(cp => cp.Ip.Equals(address)).Count() > 0)
            {
                ComPorts.FirstOrDefault(cp => cp.Ip.Equals(address)).Data = "";
            }
        }

        string MemoryNumberReciveFactor = "0";

        string status = "";

        public bool GetFactor(string ScaleName, string ScaleIp, string ScalePort, string MemoryNumber)
        {
            action = "GetFactor";
            try
            {
                String SendTextFromCalmenia = "@S" + ScaleName + ",I200,A" + MemoryNumber + ",D0,$";

                var res = SendData(SendTextFromCalmenia, ScaleIp, ScalePort);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool DeliveredFactor(string ScaleName, string MemoryNumber, string ScaleIp, string ScalePort)
        {
            try
            {
                String SendTextFromCalmenia = "@S" + ScaleName + ",I204,A" + MemoryNumber + ",D0,$";
                SendData(SendTextFromCalmenia, ScaleIp, ScalePort);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool GetLastFactor(string ScaleNumber, string ScaleIp, string ScalePort)
        {
            status = "readfactor";
            String SendTextFromCalmenia = "@S" + ScaleNumber + ",I206,A0" + ",D0,$";
            var b = SendData(SendTextFromCalmenia, ScaleIp, ScalePort);
            if (b)
            {
                DeliveredFactor(ScaleNumber, MemoryNumberReciveFactor, ScaleIp, ScalePort);
            }
            else
            {
                status = "";
                return false;
            }
            status = "";
            return true;
        }

        public bool OpenPort(string ScaleIp, string ScalePort)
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
                if (ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.IsOpen == false)
                {
                    ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.Open();
                    ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.Encoding = Encoding.GetEncoding(1256);
                    ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.DataReceived += new SerialDataReceivedEventHandler(port_DataReceived);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void WritePort(string ScaleIp, string Data)
        {
            ComPorts.FirstOrDefault(cp => cp.Ip.Equals(ScaleIp)).Port.Write(Data);
        }

        private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            foreach (var Item in ComPorts)
                if (ComPorts.FirstOrDefault(cp => cp.Ip.Equals(Item.Ip)).Port.IsOpen == true)
                    _tpts_OnSendData(Item.Ip, "", ComPorts.FirstOrDefault(cp => cp.Ip.Equals(Item.Ip)).Port.ReadExisting());
        }

        #endregion function Calmenia
    }
}
