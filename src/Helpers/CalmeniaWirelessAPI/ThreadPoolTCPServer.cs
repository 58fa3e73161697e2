/*
 * Runs a TCP server for scales and turns their comma-separated text replies into events. Start
 * polls the listener, and for each waiting connection builds a CalmeniaClientThread, subscribes to
 * its connect, data, disconnect and delivery events, and queues its HandleConnection on the thread
 * pool. Each reply from a client passes through newconnection_OnReciveDataFromClient into
 * HandleClientData, which reads the scale name and response code from the first two fields and
 * raises the matching event with values cut out of the message. Commands go the other way: each
 * public command method finds the client thread by IP and forwards the call to it.
 */
using ServiceAPI.Elvinix.DTO;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    class ThreadPoolTCPServer
    {
        /// <summary>
        /// Public and created lazily by Start; once set it is reused, and TcpPort is no longer
        /// read.
        /// </summary>
        public TcpListener _listener;
        /// <summary>
        /// Read only when Start first creates the listener; TcpListener(int) listens on every local
        /// IPv4 address at this port.
        /// </summary>
        public int TcpPort = 8080;

        /// <summary>
        /// Every event below is raised synchronously, either from HandleClientData or relayed from
        /// a client thread, and each only after a null check, so an event with no subscriber is
        /// simply skipped.
        /// </summary>
        public delegate void OnGetDisplayFromScaleDelegate(string scaleName, string scaleIp, string weight, string unitPrice, string totalPrice);
        public event OnGetDisplayFromScaleDelegate OnGetDisplayFromScale;
        /// <summary>
        /// UcGuid and isFirst arrive with the client's data event and are passed through unchanged;
        /// scaleName here comes from field 3 of the parsed record, not from the message's first
        /// field.
        /// </summary>
        public delegate void OnGetFactorFromScaleDelegate(string scaleName, string scaleIp, FactorModel factor, Guid UcGuid, bool isFirst);
        public event OnGetFactorFromScaleDelegate OnGetFactorFromScale;
        public delegate void OnGetOneProductFromScaleDelegate(string scaleName, string scaleIp, ProductModel product);
        public event OnGetOneProductFromScaleDelegate OnGetOneProductFromScale;
        public delegate void OnGetProductFromScaleDelegate(string scaleName, string scaleIp, List<ProductModel> productList);
        public event OnGetProductFromScaleDelegate OnGetProductFromScale;
        /// <summary>
        /// Connect and disconnect are relayed from the client threads unchanged, with IP and port
        /// as strings.
        /// </summary>
        public delegate void OnDisconnectCalmeniaClientDelegate(string scaleIp, string scalePort);
        public event OnDisconnectCalmeniaClientDelegate OnDisconnectCalmeniaClient;
        public delegate void OnConnectCalmeniaClientDelegate(string scaleIp, string scalePort);
        public event OnConnectCalmeniaClientDelegate OnConnectCalmeniaClient;
        public delegate void OnDeliveredProductToCalmeniaClientDelegate(string scaleName, string scaleIp, ProductModel product);
        public event OnDeliveredProductToCalmeniaClientDelegate OnDeliveredProductToCalmeniaClient;
        public delegate void OnGetDateTimeCalmeniaClientDelegate(string scaleName, string scaleIp, string dateTime);
        public event OnGetDateTimeCalmeniaClientDelegate OnGetDateTime;
        public delegate void OnEnablePasswordCalmeniaClientDelegate(string scaleName, string scaleIp);
        public event OnEnablePasswordCalmeniaClientDelegate OnEnablePassword;
        public delegate void OnDisablePasswordCalmeniaClientDelegate(string scaleName, string scaleIp);
        public event OnDisablePasswordCalmeniaClientDelegate OnDisablePassword;
        public delegate void OnChangePasswordCalmeniaClientDelegate(string scaleName, string scaleIp, string password);
        public event OnChangePasswordCalmeniaClientDelegate OnChangePassword;
        public delegate void OnGetSerialNumberCalmeniaClientDelegate(string scaleName, string scaleIp, string serialNumber);
        public event OnGetSerialNumberCalmeniaClientDelegate OnGetSerialNumber;
        public delegate void OnTimeClockCalmeniaClientDelegate(string scaleName, string scaleIp, string clock);
        public event OnTimeClockCalmeniaClientDelegate OnGetTimeClock;
        public delegate void OnGetBlankMemoryNumberClientDelegate(string scaleName, string scaleIp, string blankMemoryNumber);
        public event OnGetBlankMemoryNumberClientDelegate OnGetBlankMemoryNumber;
        public delegate void OnClearMemoryByNumberClientDelegate(string scaleName, string scaleIp, string memoryNumber);
        public event OnClearMemoryByNumberClientDelegate OnClearMemoryByNumber;
        public delegate void OnClearAllMemoryClientDelegate(string scaleName, string scaleIp);
        public event OnClearAllMemoryClientDelegate OnClearAllMemory;
        public delegate void OnGetDailySaleStateClientDelegate(string scaleName, string scaleIp, DailySaleStatus dailyStatus);
        public event OnGetDailySaleStateClientDelegate OnGetDailySaleState;
        public delegate void OnGetPhone1ClientDelegate(string scaleName, string scaleIp, string phone);
        public event OnGetPhone1ClientDelegate OnGetPhone1;
        public delegate void OnGetPhone2ClientDelegate(string scaleName, string scaleIp, string phone);
        public event OnGetPhone2ClientDelegate OnGetPhone2;
        public delegate void OnGetPhone3ClientDelegate(string scaleName, string scaleIp, string phone);
        public event OnGetPhone3ClientDelegate OnGetPhone3;
        public delegate void OnGetHeaderLine1ClientDelegate(string scaleName, string scaleIp, string headerLine);
        public event OnGetHeaderLine1ClientDelegate OnGetHeaderLine1;
        public delegate void OnGetHeaderLine2ClientDelegate(string scaleName, string scaleIp, string headerLine);
        public event OnGetHeaderLine2ClientDelegate OnGetHeaderLine2;
        public delegate void OnGetFooterLine1ClientDelegate(string scaleName, string scaleIp, string footerLine);
        public event OnGetFooterLine1ClientDelegate OnGetFooterLine1;
        public delegate void OnGetFooterLine2ClientDelegate(string scaleName, string scaleIp, string footerLine);
        public event OnGetFooterLine2ClientDelegate OnGetFooterLine2;


        /// <summary>
        /// Keeps Start's loop running; setting it to false ends the loop within about one 100 ms
        /// poll, unless Start is blocked waiting on a handler's reset event.
        /// </summary>
        public bool Flag = true;

        /// <summary>
        /// Every client thread Start creates is added here and this class never removes entries;
        /// command lookups use Connections.ListcConnectionThreads instead of this list.
        /// </summary>
        public List<CalmeniaClientThread> connection = new List<CalmeniaClientThread>();
        public ThreadPoolTCPServer()
        {
            Flag = true;
            
        }

        /// <summary>
        /// Blocks the calling thread until Flag becomes false or an exception is thrown.
        /// </summary>
        public void Start()
        {
            // The listener is built and started only once; later calls to Start reuse it.
            if (_listener == null)
            {
                _listener = new TcpListener(TcpPort);
                _listener.Start();
            }
            try
            {
                while (Flag)
                {
                    // Polls Pending instead of blocking in Accept so that a change of Flag is
                    // noticed between sleeps; Start itself never accepts a socket, it only hands
                    // the shared listener to the handler.
                    while (!_listener.Pending() && Flag)
                    {
                        // This sleep bounds both the delay before a new connection is noticed and
                        // how long a change of Flag waits to be seen.
                        Thread.Sleep(100);
                    }
                    // Flag turned false during the poll: no connection is waiting for a handler.
                    if (!Flag)
                        break;
                    CalmeniaClientThread newconnection = new CalmeniaClientThread();
                    // Subscriptions are made before the work item is queued, so no event the
                    // handler raises can fire before these handlers are attached.
                    newconnection.OnConnectCalmeniaClient += newconnection_OnConnectCalmeniaClient;
                    newconnection.OnReciveDataFromClient += newconnection_OnReciveDataFromClient;
                    newconnection.OnDisconnectCalmeniaClient += newconnection_OnDisconnectCalmeniaClient;
                    newconnection.OnDeliveredProductToCalmeniaClient += newconnection_OnDeliveredProductToCalmeniaClient;
                    newconnection.ThreadListener = _listener;

                    // The client is recorded before its handler starts running.
                    connection.Add(newconnection);

                    // The event is the work item's state; WaitOne has no timeout, so the next
                    // connection is not served until the handler sets it, and the using
                    // declaration disposes the event at the end of each pass.
                    using var resetEvent = new AutoResetEvent(false);
                    ThreadPool.QueueUserWorkItem(newconnection.HandleConnection, resetEvent);
                    resetEvent.WaitOne();
                }
            }
            catch (Exception)
            {
                // Only an exception stops the listener; a normal exit through Flag leaves it
                // listening, so a later Start keeps using it.
                _listener.Stop();
            }
        }

        /// <summary>
        /// Only parsing errors from a malformed message are swallowed; any other exception, such as
        /// a NullReferenceException when the default branch finds no client for the IP, propagates
        /// to whoever raised the data event.
        /// </summary>
        private void newconnection_OnReciveDataFromClient(string scaleIp, string scalePort, string data, Guid UcGuid, bool isFirst)
        {
            try
            {
                HandleClientData(scaleIp, scalePort, data, UcGuid, isFirst);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is ArgumentOutOfRangeException || ex is IndexOutOfRangeException)
            {
                // Messages that do not follow the scale protocol are ignored.
            }
        }

        private void HandleClientData(string scaleIp, string scalePort, string data, Guid UcGuid, bool isFirst)
        {
            if (data == null)
            {
                return;
            }
            // Only fields 0 and 1 of this split are used; later values are cut from the whole
            // string, so commas inside them do not affect this split.
            string[] dataArray = data.Split(',');
            // Messages with fewer than three fields are dropped without raising any event.
            if (dataArray.Length < 3)
            {
                return;
            }
            string scaleName = dataArray[0].Replace("@S", "");
            // Replace removes every 'I' in the field; anything left that is not an integer throws
            // FormatException, which the caller swallows.
            int state = Convert.ToInt32(dataArray[1].Replace("I", ""));

            // The int is cast to ClientResponse without a range check; a code with no named case
            // here falls to the default branch and is parsed as a factor record.
            switch ((ClientResponse)state)
            {
                case ClientResponse.SetRealTimeClock:
                    {
                        // With the sample "@S1,I9,A3,DHello,$", the first 'D' at 10 and ",$" at 16
                        // give the slice from 11 of length 5, "Hello"; underscores then become
                        // spaces. If a marker is missing IndexOf returns -1 and Substring throws
                        // ArgumentOutOfRangeException, and since the first 'D' is taken, a 'D'
                        // earlier in the message shifts the slice.
                        string ClockTime = data.Substring(data.IndexOf("D") + 1, data.IndexOf(",$") - data.IndexOf("D") - 1).Replace("_", " ");
                        if (OnGetTimeClock != null)
                        {
                            OnGetTimeClock(scaleName, scaleIp, ClockTime);
                        }
                        break;
                    }

                case ClientResponse.FindFirstBlankMemoryNumber:
                    {
                        // With the same sample, 'A' at 7 and ",D" at 9 give the one-character
                        // slice starting at 8, "3".
                        string blankMemoryNumber = data.Substring(data.IndexOf("A") + 1, data.IndexOf(",D") - data.IndexOf("A") - 1);
                        if (OnGetBlankMemoryNumber != null)
                        {
                            OnGetBlankMemoryNumber(scaleName, scaleIp, blankMemoryNumber);
                        }
                        break;
                    }

                case ClientResponse.ClearProductFromScaleByMemoryNumber:
                    {
                        string memoryNumber = data.Substring(data.IndexOf("A") + 1, data.IndexOf(",D") - data.IndexOf("A") - 1);
                        if (OnClearMemoryByNumber != null)
                        {
                            OnClearMemoryByNumber(scaleName, scaleIp, memoryNumber);
                        }
                        break;
                    }

                case ClientResponse.ClearAllProductFromMemory:
                    {
                        
                        // No value is read from the message; the event carries only the scale name
                        // and IP.
                        if (OnClearAllMemory != null)
                        {
                            OnClearAllMemory(scaleName, scaleIp);
                        }
                        break;
                    }

                case ClientResponse.SetDailySaleState:
                    {
                        // The A value is converted to int and cast to DailySaleStatus with no
                        // range check, so a number without a named member still gets through.
                        DailySaleStatus dailyStatus = (DailySaleStatus)Convert.ToInt32(data.Substring(data.IndexOf("A") + 1, data.IndexOf(",D") - data.IndexOf("A") - 1));
                        if (OnGetDailySaleState != null)
                        {
                            OnGetDailySaleState(scaleName, scaleIp, dailyStatus);
                        }
                        break;
                    }

                // Set and get replies share one parser, so subscribers cannot tell whether the
                // text came back from a write or a read.
                case ClientResponse.SetHeaderAndFooter:
                case ClientResponse.GetHeaderAndFooter:
                    {
                        // The D field holds the slot's text; only the chosen type decides which
                        // event receives it.
                        string text = data.Substring(data.IndexOf("D") + 1, data.IndexOf(",$") - data.IndexOf("D") - 1);

                        string type = data.Substring(data.IndexOf("A") + 1, data.IndexOf(",D") - data.IndexOf("A") - 1);
                        switch (type)
                        {
                            case "0":
                                if (OnGetPhone1 != null)
                                    OnGetPhone1(scaleName, scaleIp, text);
                                break;
                            case "1":
                                if (OnGetPhone2 != null)
                                    OnGetPhone2(scaleName, scaleIp, text);
                                break;
                            case "2":
                                if (OnGetPhone3 != null)
                                    OnGetPhone3(scaleName, scaleIp, text);
                                break;
                            case "3":
                                if (OnGetHeaderLine1 != null)
                                    OnGetHeaderLine1(scaleName, scaleIp, text);
                                break;
                            case "4":
                                if (OnGetHeaderLine2 != null)
                                    OnGetHeaderLine2(scaleName, scaleIp, text);
                                break;
                            case "5":
                                if (OnGetFooterLine1 != null)
                                    OnGetFooterLine1(scaleName, scaleIp, text);
                                break;
                            case "6":
                                if (OnGetFooterLine2 != null)
                                    OnGetFooterLine2(scaleName, scaleIp, text);
                                break;
                            default:
                                break;
                        }
                        break;
                    }

                case ClientResponse.GetScaleSerialNumber:
                    {
                        // The serial number is the D slice as sent, with underscores kept, unlike
                        // the clock and date texts.
                        string serialNumber = data.Substring(data.IndexOf("D") + 1, data.IndexOf(",$") - data.IndexOf("D") - 1);
                        if (OnGetSerialNumber != null)
                        {
                            OnGetSerialNumber(scaleName, scaleIp, serialNumber);
                        }
                        break;
                    }
                case ClientResponse.CofigPassword:
                    {
                        // A value "0" reports the password turned off and "1" turned on; "2" and
                        // "3" both carry password text in the D field and raise OnChangePassword.
                        string type = data.Substring(data.IndexOf("A") + 1, data.IndexOf(",D") - data.IndexOf("A") - 1);

                        switch (type)
                        {
                            case "0":
                                if (OnDisablePassword != null)
                                {
                                    OnDisablePassword(scaleName, scaleIp);
                                }
                                break;
                            case "1":
                                if (OnEnablePassword != null)
                                {
                                    OnEnablePassword(scaleName, scaleIp);
                                }
                                break;
                            case "2":
                            case "3":
                                {
                                    // For "...,D,$" the two markers are adjacent, so the length is
                                    // zero and an empty password is reported instead of an error.
                                    string password = data.Substring(data.IndexOf("D") + 1, data.IndexOf(",$") - data.IndexOf("D") - 1);
                                    if (OnChangePassword != null)
                                    {
                                        OnChangePassword(scaleName, scaleIp, password);
                                    }
                                    break;
                                }
                            default:
                                break;
                        }
                        break;
                    }
                case ClientResponse.GetDateTime:
                    {
                        // Same D slice as the clock reply, with underscores turned into spaces.
                        string dateTime = data.Substring(data.IndexOf("D") + 1, data.IndexOf(",$") - data.IndexOf("D") - 1).Replace("_", " ");
                        if (OnGetDateTime != null)
                        {
                            OnGetDateTime(scaleName, scaleIp, dateTime);
                        }
                        break;
                    }
                case ClientResponse.GetDisplay:
                    {
                        // Display values come as bracketed groups, e.g. "D[1.250][400][500],$":
                        // the slice "1.250][400][500" becomes "1.250-400-500" and splits into
                        // weight, unit price and total. A value containing '-' splits into extra
                        // parts, and fewer than three parts throws IndexOutOfRangeException, which
                        // the caller swallows.
                        string[] number = data.Substring(data.IndexOf("D[") + 2, data.IndexOf("],$") - data.IndexOf("D[") - 2).Replace("][", "-").Split('-');
                        if (OnGetDisplayFromScale != null)
                        {
                            OnGetDisplayFromScale(scaleName, scaleIp, number[0], number[1], number[2]);
                        }
                        break;
                    }
                case ClientResponse.GetOneProductFromScale:
                    {
                        // The reply is parsed only when someone subscribes; the list case below
                        // does the same.
                        if (OnGetOneProductFromScale != null)
                        {
                            ProductModel product = CreateProductModel(scaleName, data);
                            OnGetOneProductFromScale(scaleName, scaleIp, product);
                        }
                        break;
                    }
                case ClientResponse.GetProductListFromScale:
                    {
                        if (OnGetProductFromScale != null)
                        {
                            // Parsing and numbering happen in CreateProductModelList; a malformed
                            // list throws there and no event is raised.
                            List<ProductModel> productList = CreateProductModelList(scaleName, data);
                            OnGetProductFromScale(scaleName, scaleIp, productList);

                        }
                        break;
                    }

                // These acknowledgement codes raise no event.
                case ClientResponse.SendAckFactorToScale:
                case ClientResponse.ExitConfugMode:
                case ClientResponse.AcceptConfigMode:
                case ClientResponse.DeliveredPtoduct:
                    break;

                default:
                    {
                        // Every code not named above is treated as a factor record. The memory
                        // number is stored on the client found by IP before the subscriber check,
                        // so it is kept even with no subscriber; if no client matches, GetClient
                        // returns null and the resulting NullReferenceException is not caught by
                        // the caller.
                        FactorModel factor = CreateFactorModel(scaleName, data);
                        GetClient(scaleIp).MemoryNumber = factor.MemoryNumber;
                        if (OnGetFactorFromScale != null)
                        {
                            OnGetFactorFromScale(factor.ScaleName, scaleIp, factor, UcGuid, isFirst);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Relays delivery notices from a client thread unchanged; unlike the other relays this one
        /// is public.
        /// </summary>
        public void newconnection_OnDeliveredProductToCalmeniaClient(string scaleName, string scaleIp, ProductModel product)
        {
            if (OnDeliveredProductToCalmeniaClient != null)
            {
                OnDeliveredProductToCalmeniaClient(scaleName, scaleIp, product);
            }
        }

        private void newconnection_OnConnectCalmeniaClient(string scaleIp, string scalePort)
        {
            if (OnConnectCalmeniaClient != null)
            {
                OnConnectCalmeniaClient(scaleIp, scalePort);
            }
        }

        private void newconnection_OnDisconnectCalmeniaClient(string scaleIp, string scalePort)
        {
            if (OnDisconnectCalmeniaClient != null)
            {
                OnDisconnectCalmeniaClient(scaleIp, scalePort);
            }
        }

        /// <summary>
        /// Matches on exact, case-sensitive string equality of the IP and returns the first hit, or
        /// null when none matches; every command wrapper below dereferences the result directly, so
        /// an unknown IP throws NullReferenceException.
        /// </summary>
        private CalmeniaClientThread GetClient(string scaleIp)
        {
            return Connections.ListcConnectionThreads.FirstOrDefault(con => con.scaleIp.Equals(scaleIp));
        }

        /// <summary>
        /// Command wrappers only forward to the client thread and return nothing; replies arrive
        /// separately through HandleClientData and its events.
        /// </summary>
        public void GetDisplayInfo(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetDisplayInfo(scaleName);
        }

        public void GetOneFactorsFromScale(string scaleName, string scaleIp, string memoryNumber, Guid UcGuid, bool isFirst)
        {
            GetClient(scaleIp).GetOneFactorsFromScale(scaleName, memoryNumber, UcGuid, isFirst);
        }

        public void GetUnReadFactorsFromScale(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetUnReadFactorsFromScale(scaleName);
        }

        public void SendProductListToScale(string scaleName, string scaleIp, List<ProductModel> productList)
        {
            GetClient(scaleIp).SendProductListToScale(scaleName, productList);
        }

        public void GetProductListFromScale(string scaleName, string scaleIp, string startIndex, string offset)
        {
            GetClient(scaleIp).GetProductListFromScale(scaleName, startIndex, offset);
        }

        public void GetDateTime(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetDateTime(scaleName);
        }

        public void DisablePassword(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).DisablePassword(scaleName);
        }

        public void EnablePassword(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).EnablePassword(scaleName);
        }

        public void SetPassword(string scaleName, string scaleIp, string password)
        {
            GetClient(scaleIp).SetPassword(scaleName, password);
        }

        public void GetPassword(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetPassword(scaleName);
        }

        public void GetScaleSerialNumber(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetScaleSerialNumber(scaleName);
        }

        public void GetPhone1(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetPhone1(scaleName);
        }

        public void GetPhone2(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetPhone2(scaleName);
        }

        public void GetPhone3(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetPhone3(scaleName);
        }

        public void GetHeaderLine1(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetHeaderLine1(scaleName);
        }

        public void GetHeaderLine2(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetHeaderLine2(scaleName);
        }

        public void GetFooterLine1(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetFooterLine1(scaleName);
        }

        public void GetFooterLine2(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).GetFooterLine2(scaleName);
        }

        public void SetPhone1(string scaleName, string scaleIp, string Phone1)
        {
            GetClient(scaleIp).SetPhone1(scaleName, Phone1);
        }

        public void SetPhone2(string scaleName, string scaleIp, string Phone2)
        {
            GetClient(scaleIp).SetPhone2(scaleName, Phone2);
        }

        public void SetPhone3(string scaleName, string scaleIp, string Phone3)
        {
            GetClient(scaleIp).SetPhone3(scaleName, Phone3);
        }

        public void SetHeaderLine1(string scaleName, string scaleIp, string HeaderLine1)
        {
            GetClient(scaleIp).SetHeaderLine1(scaleName, HeaderLine1);
        }

        public void SetHeaderLine2(string scaleName, string scaleIp, string HeaderLine2)
        {
            GetClient(scaleIp).SetHeaderLine2(scaleName, HeaderLine2);
        }

        public void SetFooterLine1(string scaleName, string scaleIp, string FooterLine1)
        {
            GetClient(scaleIp).SetFooterLine1(scaleName, FooterLine1);
        }

        public void SetFooterLine2(string scaleName, string scaleIp, string FooterLine2)
        {
            GetClient(scaleIp).SetFooterLine2(scaleName, FooterLine2);
        }

        public void SetDailySaleState(string scaleName, string scaleIp, DailySaleStatus State)
        {
            // The enum is sent as its integer value in decimal text, so a member with value 1 is
            // sent as "1".
            GetClient(scaleIp).SetDailySaleState(scaleName, Convert.ToInt32(State).ToString());
        }

        public void GetProductByMemoryNumber(string scaleName, string scaleIp, string memoryNumber)
        {
            GetClient(scaleIp).GetProductByMemoryNumber(scaleName, memoryNumber);
        }

        public void ClearProductFromScaleByMemoryNumber(string scaleName, string scaleIp, string MemoryNumber)
        {
            GetClient(scaleIp).ClearProductFromScaleByMemoryNumber(scaleName, MemoryNumber);
        }

        public void ClearAllProductFromMemory(string scaleName, string scaleIp)
        {
            GetClient(scaleIp).ClearAllProductFromMemory(scaleName);
        }

        public void FindFirstBlankMemoryNumber(string scaleName, string scaleIp, string startMemoryNumberFrom)
        {
            GetClient(scaleIp).FindFirstBlankMemoryNumber(scaleName, startMemoryNumberFrom);
        }

        public void SetRealTimeClock(string scaleName, string scaleIp, string dateTime)
        {
            GetClient(scaleIp).SetRealTimeClock(scaleName, dateTime);
        }

        #region property
        /// <summary>
        /// Strips every '@' and '$' and splits on commas; fields 0 to 10 are fixed header values.
        /// Time "1430" becomes "14:30" and date "010203" becomes "01/02/03"; a time shorter than
        /// four or a date shorter than six characters throws ArgumentOutOfRangeException.
        /// </summary>
        private FactorModel CreateFactorModel(string scaleName, string data)
        {
            string[] dataArray = data.Replace("@", "").Replace("$", "").Split(',');
            FactorModel factor = new FactorModel();
            factor.MemoryNumber = dataArray[0];
            factor.Time = dataArray[1].Substring(0, 2) + ":" + dataArray[1].Substring(2, 2);
            factor.Date = dataArray[2].Substring(0, 2) + "/" + dataArray[2].Substring(2, 2) + "/" + dataArray[2].Substring(4, 2);
            factor.ScaleName = dataArray[3];
            factor.Cashier = dataArray[4];
            factor.Number = dataArray[5];
            factor.SumTotal = dataArray[6];
            factor.ProductCount = dataArray[7];
            factor.Tax = dataArray[8];
            factor.Off = dataArray[9];
            factor.SumAll = dataArray[10];
            factor.Items = new List<FactorItemModel>();
            // index is pre-incremented, so field 11 is skipped and each item reads five fields
            // starting at 12. The test index + 5 < count makes sure all five exist: with 22
            // fields, items come from 12 to 16 and 17 to 21, then index 21 stops the loop; a
            // trailing partial group is ignored.
            int index = 11;
            while (index + 5 < dataArray.Count())
            {
                factor.Items.Add(new FactorItemModel()
                {
                    MemoryNumber = dataArray[++index],
                    WeightOrCount = dataArray[++index],
                    UnitPrice = dataArray[++index],
                    Price = dataArray[++index],
                    ProductCode = dataArray[++index]
                });
            }
            return factor;
        }

        private FactorModel CreateFactorModel(string scaleName, string data, string shFactor)
        {
            string[] dataArray = data.Replace("@", "").Replace("$", "").Split(',');
            FactorModel factor = new FactorModel();
            factor.MemoryNumber = dataArray[0];
            factor.Time = dataArray[1].Substring(0, 2) + ":" + dataArray[1].Substring(2, 2);
            factor.Date = dataArray[2].Substring(0, 2) + "/" + dataArray[2].Substring(2, 2) + "/" + dataArray[2].Substring(4, 2);
            factor.ScaleName = dataArray[3];
            factor.Cashier = dataArray[4];
            factor.Number = dataArray[5];
            factor.SumTotal = dataArray[6];
            factor.ProductCount = dataArray[7];
            factor.Tax = dataArray[8];
            factor.Off = dataArray[9];
            factor.SumAll = dataArray[10];
            factor.Items = new List<FactorItemModel>();
            int index = 11;
            while (index + 5 < dataArray.Count())
            {
                factor.Items.Add(new FactorItemModel()
                {
                    MemoryNumber = dataArray[++index],
                    WeightOrCount = dataArray[++index],
                    UnitPrice = dataArray[++index],
                    Price = dataArray[++index],
                    ProductCode = dataArray[++index]
                });
            }
            return factor;
        }

        private List<ProductModel> CreateProductModelList(string scaleName, string data)
        {
            string siplitKey = data.Substring(data.IndexOf('S') + 1, data.IndexOf(',') - data.IndexOf('S') - 1);
            data = data.Replace("@", "").Replace("$", "").Replace("\r", "").Replace("\n", "").Replace("][", ",").Replace("[", "").Replace("]", "");
            data = data.Substring(data.IndexOf('D') + 1, data.Length - data.IndexOf('D') - 2);

            string[] dataArray = data.Split(',');
            List<ProductModel> list = new List<ProductModel>();

            // Each product takes five fields in order: price, name, type, code and barcode.
            // MemoryNumber is index / 5 after the five reads, so products are numbered 1, 2, 3 by
            // position in this reply. A field count that is not a multiple of five, an empty
            // payload or a comma inside a name throws or shifts fields, and a throw drops the
            // whole list.
            int index = 0;
            while (index < dataArray.Count())
            {
                list.Add(new ProductModel()
                {
                    Price = dataArray[index++],
                    Name = dataArray[index++],
                    Type = GetProductType(dataArray[index++]),
                    Code = dataArray[index++],
                    BarCode = dataArray[index++],
                    MemoryNumber = (index / 5).ToString(),
                    ScaleName = scaleName
                });
            }
            return list;
        }
        /// <summary>
        /// Reads the memory number from the raw A value before cleanup, then parses the D payload
        /// the same way as CreateProductModelList but as one product in fields 0 to 4; any extra
        /// fields are ignored.
        /// </summary>
        private ProductModel CreateProductModel(string scaleName, string data)
        {
            string memoryNumber = data.Substring(data.IndexOf("A") + 1, data.IndexOf(",D") - data.IndexOf("A") - 1);
            string siplitKey = data.Substring(data.IndexOf('S') + 1, data.IndexOf(',') - data.IndexOf('S') - 1);
            data = data.Replace("@", "").Replace("$", "").Replace("\r", "").Replace("\n", "").Replace("][", ",").Replace("[", "").Replace("]", "");
            data = data.Substring(data.IndexOf('D') + 1, data.Length - data.IndexOf('D') - 2);

            string[] dataArray = data.Split(',');
            return new ProductModel()
            {
                Price = dataArray[0],
                Name = dataArray[1],
                Type = GetProductType(dataArray[2]),
                MemoryNumber = memoryNumber,
                Code = dataArray[3],
                BarCode = dataArray[4],
                ScaleName = scaleName
            };

        }
        /// <summary>
        /// Convert.ToInt32 throws FormatException on non-numeric text, and the cast accepts any
        /// int, so an unknown number becomes a ProductType value with no name.
        /// </summary>
        private ProductType GetProductType(string typ)
        {
            return (ProductType)Convert.ToInt32(typ);
        }
        #endregion
    }
}
