using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Collections.Generic;

namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    /// <summary>
    /// One scale connection: accepts a single client on ThreadListener, reads framed messages on
    /// the calling thread and sends protocol commands that wait for a reply.
    /// </summary>
    class CalmeniaClientThread : IDisposable
    {
        public string MemoryNumber;
        public TcpListener ThreadListener;
        public delegate void OnConnectCalmeniaClientDelegate(string address, string port);
        public delegate void OnDisconnectCalmeniaClientDelegate(string address, string port);
        public delegate void OnReciveDataFromCalmeniaClientDelegate(string address, string port, string data, Guid UcGuid, bool isFirst);
        public delegate void OnDeliveredProductToCalmeniaClientDelegate(string scaleName, string scaleIp, ProductModel product);
        public event OnReciveDataFromCalmeniaClientDelegate OnReciveDataFromClient;
        public event OnDisconnectCalmeniaClientDelegate OnDisconnectCalmeniaClient;
        public event OnConnectCalmeniaClientDelegate OnConnectCalmeniaClient;
        public event OnDeliveredProductToCalmeniaClientDelegate OnDeliveredProductToCalmeniaClient;

        private bool isFirst = true;
        public bool Flag;
        private bool Delivered;
        public TcpClient Client;
        public string scaleIp;
        public string ThisPort;
        private Thread _thread1 = null;
        public int BalanceCode;
        private string temp;
        private Guid _UcGuid;


        public CalmeniaClientThread()
        {
            Flag = true;
            Client = null;
            _thread1 = null;
            BalanceCode = -1;

        }
        /// <summary>
        /// Liveness loop run on a background thread; every 5 seconds it probes the socket and
        /// clears Flag on failure, which ends the read loop in HandleConnection.
        /// </summary>
        private void timer1_Tick()
        {
            while (Flag)
            {
                Thread.Sleep(5000);
                if (Client == null) Flag = false;
                if (!IsConnected())
                {
                    Flag = false;
                }
            }
        }
        public bool IsConnected()
        {
            try
            {

                // The probe writes a real "A" byte to the scale, so the scale receives one extra
                // character every 5 seconds; a send failure throws and counts as disconnected.
                Client.Client.Send(Encoding.ASCII.GetBytes("A"));
                if (Client.Client.Poll(-1, SelectMode.SelectWrite))
                    Console.WriteLine("This Socket is writable.");
                else if (Client.Client.Poll(-1, SelectMode.SelectRead))
                    Console.WriteLine("This Socket is readable.");
                else if (Client.Client.Poll(-1, SelectMode.SelectError))
                    Console.WriteLine("This Socket has an error.");
                // Connected reflects the state after the last send, so a dead peer is usually
                // reported only after a send has failed.
                return Client.Client.Connected;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Expects ThreadListener to be started already and state to be an AutoResetEvent; the
        /// event is signalled before the blocking accept so the caller can go on.
        /// </summary>
        public void HandleConnection(Object state)
        {
            try
            {
                ((AutoResetEvent)state).Set();
                // Blocks until a scale connects; one accept per instance, so each instance serves
                // exactly one client.
                Client = ThreadListener.AcceptTcpClient();     //Socket Bind  Listen & Accept
                NetworkStream streamC = Client.GetStream();
                ThisPort = ((IPEndPoint)Client.Client.RemoteEndPoint).Port.ToString();
                scaleIp = ((IPEndPoint)Client.Client.RemoteEndPoint).Address.ToString();
                // Registered before the connect event, so handlers can already find this instance
                // in the shared list.
                Connections.ListcConnectionThreads.Add(this);
                if (OnConnectCalmeniaClient != null)
                {
                    OnConnectCalmeniaClient(scaleIp, ThisPort);
                }
                _thread1 = new Thread(timer1_Tick);
                _thread1.IsBackground = true;
                _thread1.Start();
                string tempStr = string.Empty;
                // Runs until the peer closes (Read returns 0), a read fails, or the liveness
                // thread clears Flag.
                while (Flag)
                {
                    try
                    {
                        byte[] recBuffer = new byte[1024];

                        // A read that returns fewer bytes than the buffer still leaves the rest
                        // zero, which is why the decoded text has NUL characters removed below.
                        int i = streamC.Read(recBuffer, 0, recBuffer.Length);
                        if (i == 0)
                        {
                            break;
                        }

                        try
                        {
                            // Decodes the whole 1024-byte buffer with code page 1256; the trailing
                            // zeros become "\0" and are stripped on the next line.
                            temp = Encoding.GetEncoding(1256).GetString(recBuffer);
                            // Fragments build up until a "$" arrives; CR and LF are dropped, so
                            // one message may span several reads.
                            tempStr += temp.Replace("\0", "").Replace("\r", "").Replace("\n", "");
                            // Everything gathered so far, including any text after the "$", goes
                            // out as one message; without a subscriber data keeps building and
                            // nothing is marked delivered.
                            if (OnReciveDataFromClient != null && tempStr != null && tempStr.Contains("$"))
                            {
                                temp = tempStr;
                                tempStr = string.Empty;
                                OnReciveDataFromClient(scaleIp, ThisPort, temp, _UcGuid, isFirst);
                                // Signals WaitForResponce that a reply has come in; this is the
                                // only place Delivered is set.
                                Delivered = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            // On a decode or handler failure the partial message is thrown away so
                            // the next "$" does not carry bad data.
                            tempStr = string.Empty;
                        }
                    }
                    catch (Exception exp)
                    {
                        Flag = false;
                    }
                }
                Flag = false;
                streamC.Close();
                Client.Close();
                // Closing also stops the listener, so this instance cannot accept a second client.
                ThreadListener.Stop();
                if (OnDisconnectCalmeniaClient != null && scaleIp != null && ThisPort != null)
                    OnDisconnectCalmeniaClient(scaleIp, ThisPort);
            }
            catch (Exception ex)
            {
                Flag = false;
                if (OnDisconnectCalmeniaClient != null && scaleIp != null && ThisPort != null)
                    OnDisconnectCalmeniaClient(scaleIp, ThisPort);
                ThreadListener.Stop();

            }
        }
        /// <summary>
        /// Encodes with code page 1256 to match the decoding of incoming data; the send is
        /// asynchronous and is skipped quietly if the client is not connected.
        /// </summary>
        public void OnSendDataToClient(string data)
        {
            byte[] btmessage = Encoding.GetEncoding(1256).GetBytes(data);
            if (Client.Connected)
            {
                Client.Client.BeginSend(btmessage, 0, btmessage.Length, SocketFlags.None, new AsyncCallback(SendData), Client.Client);
            }
        }
        private void SendData(IAsyncResult iar)
        {
            Socket sockettemp = (Socket)iar.AsyncState;
            int numberOfSentBytes = sockettemp.EndSend(iar);
        }


        /// <summary>
        /// Polls every 100 ms for a reply; the default 60 tries give about 6 seconds, and 150 gives
        /// about 15. On success it clears Delivered for the next command.
        /// </summary>
        private bool WaitForResponce(int count = 60)
        {
            int n = 0;
            while (!Delivered)
            {
                Thread.Sleep(100);

                n++;
                if (n == count) return false;
            }
            Delivered = false;
            return true;
        }
        /// <summary>
        /// Sends each product inside one config-mode session; the delivered event fires only for
        /// products answered within about 6 seconds, and the rest are skipped without retry.
        /// </summary>
        public void SendProductListToScale(string ScaleName, List<ProductModel> productList)
        {
            StartConfigMode(ScaleName);
            foreach (ProductModel product in productList)
            {
                // Frame example: Price 1500, Name "Milk", Type 2, Code 7, BarCode 123 give
                // "@S1,I7,A5,D[1500][Milk][2][7][123],$" for scale 1, memory 5.
                OnSendDataToClient("@S" + product.ScaleName + ",I7,A" + product.MemoryNumber + ",D[" + product.Price + "][" + product.Name + "][" + (int)product.Type + "][" + product.Code + "][" + product.BarCode + "],$");
                if (WaitForResponce(60))
                {
                    if (OnDeliveredProductToCalmeniaClient != null)
                        OnDeliveredProductToCalmeniaClient(product.ScaleName, scaleIp,product);
                }
            }
            StopConfigMode(ScaleName);
        }
        public void CallCalmeniaScale()
        {
            OnSendDataToClient("@S1,I255,A0,D0,$");
        }
        /// <summary>
        /// Most configuration commands are wrapped between this I254 start and the I252 stop below;
        /// both wait for a reply, but a timeout does not stop the sequence.
        /// </summary>
        private void StartConfigMode(string scaleName)
        {
            OnSendDataToClient("@S" + scaleName + ",I254,D0,$");
            WaitForResponce();
        }
        private void StopConfigMode(string scaleName)
        {
            OnSendDataToClient("@S" + scaleName + ",I252,D0,$");
            WaitForResponce();
        }

        /// <summary>
        /// Stores the guid and first-call flag that the receive event passes to its handlers for
        /// this reply.
        /// </summary>
        public void GetOneFactorsFromScale(string scaleName, string memoryNumber, Guid UcGuid, bool isFirst)
        {
            _UcGuid = UcGuid;
            this.isFirst = isFirst;
            OnSendDataToClient("@S" + scaleName + ",I200,A" + memoryNumber + ",D0,$");
            WaitForResponce();
        }
        /// <summary>
        /// Keeps fetching unread invoices and acknowledging each one until a request gets no reply
        /// within the timeout.
        /// </summary>
        public void GetUnReadFactorsFromScale(string scaleName)
        {
            bool state = false;
            do
            {
                OnSendDataToClient("@S" + scaleName + ",I206,A0,D0,$");
                state= WaitForResponce();
                if (state==true)
                {
                    // Acknowledges with the MemoryNumber field, not a value taken from the reply,
                    // so it must be set elsewhere before this loop runs.
                    SendAckFactorToScale(scaleName, MemoryNumber);
                }
            } while (state==true);
                        
        }
        public void SendAckFactorToScale(string scaleName, string memoryNumber)
        {
            OnSendDataToClient("@S" + scaleName + ",I204,A" + memoryNumber + ",D0,$");
            WaitForResponce();
        }
        public void GetProductListFromScale(string scaleName, string startIndex, string offset)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I9,A" + startIndex + ",D" + offset + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetDisplayInfo(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I100,A0,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetDateTime(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I101,A0,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }

        /// <summary>
        /// disable password on scale when need change it
        /// </summary>
        /// <param name="scaleName"></param>
        public void DisablePassword(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I102,A0,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void EnablePassword(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I102,A1,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetPassword(string scaleName, string password)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I102,A2,D" + password + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetPassword(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I102,A3,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetScaleSerialNumber(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I103,A0,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetPhone1(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A0,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetPhone2(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A1,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetPhone3(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A2,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetHeaderLine1(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A3,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetHeaderLine2(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A4,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetFooterLine1(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A5,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetFooterLine2(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I104,A6,D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetPhone1(string scaleName, string Phone1)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A0,D" + Phone1 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetPhone2(string scaleName, string Phone2)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A1,D" + Phone2 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetPhone3(string scaleName, string Phone3)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A2,D" + Phone3 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetHeaderLine1(string scaleName, string HeaderLine1)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A3,D" + HeaderLine1 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetHeaderLine2(string scaleName, string HeaderLine2)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A4,D" + HeaderLine2 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetFooterLine1(string scaleName, string FooterLine1)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A5,D" + FooterLine1 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetFooterLine2(string scaleName, string FooterLine2)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I105,A6,D" + FooterLine2 + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetDailySaleState(string scaleName, string State)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I107,A" + State + ",D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void GetProductByMemoryNumber(string scaleName, string memoryNumber)
        {
            StartConfigMode(scaleName);

            OnSendDataToClient("@S" + scaleName + ",I8,A" + memoryNumber + ",D0,$");

            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void ClearProductFromScaleByMemoryNumber(string scaleName, string MemoryNumber)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I10,A" + MemoryNumber + ",D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void ClearAllProductFromMemory(string scaleName)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I12,A0,D0,$");
            // Clearing all memory is given 150 polls, about 15 seconds, instead of the usual 6.
            WaitForResponce(150);
            StopConfigMode(scaleName);
        }
        public void FindFirstBlankMemoryNumber(string scaleName, string startMemoryNumberFrom)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I11,A" + startMemoryNumberFrom + ",D0,$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void SetRealTimeClock(string scaleName, string dateTime)
        {
            StartConfigMode(scaleName);
            OnSendDataToClient("@S" + scaleName + ",I99,A0,D" + dateTime + ",$");
            WaitForResponce();
            StopConfigMode(scaleName);
        }
        public void Dispose()
        {
            Client?.Dispose();
            ThreadListener?.Stop();
        }
    }
}
