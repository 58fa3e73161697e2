/*
 * Serves one accepted TCP connection. HandleConnection takes a single client from ThreadListener,
 * raises the connect event and starts a background heartbeat. It then reads bytes in code page
 * 1256 and rebuilds them into text frames ending in '$', which go out through
 * OnReciveDataFromClient. The command methods build frames shaped
 * "@S<name>,I<code>,A<arg>,D<data>,$", queue them through OnSendDataToClient, and block in
 * WaitForResponce until the reading thread sets Delivered or the wait times out. Delivered, Flag,
 * _UcGuid and isFirst are shared between the caller's thread, the reading thread and the heartbeat
 * thread with no locking, and a cleared Flag stops both loops once their current wait returns.
 * Most command methods wrap their frame between StartConfigMode and StopConfigMode, and every send
 * dereferences Client, so HandleConnection must have accepted a client first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net.Sockets;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ServiceAPI.Elvinix.Helpers.CalmeniaWirelessAPI
{
    /// <summary>
    /// Owns one connection for its whole life: its fields are filled in while HandleConnection
    /// accepts a client, and Dispose releases the client and the listener.
    /// </summary>
    class CalmeniaClientThread : IDisposable
    {



        /// <summary>
        /// A fresh 32-hex-digit id (Guid format "N", no hyphens) is made for each instance and
        /// attached to every log entry, so the entries of one connection can be told apart from
        /// those of others in the same process.
        /// </summary>
        internal string ConnectionLogId { get; } = Guid.NewGuid().ToString("N");



        /// <summary>
        /// Nothing in this class assigns this field. GetUnReadFactorsFromScale sends whatever value
        /// outside code last stored here as the A field of each acknowledgement.
        /// </summary>
        public string MemoryNumber;
        /// <summary>
        /// The caller must assign and start this listener before HandleConnection runs. That method
        /// accepts exactly one client from it and stops it when the connection ends, and Dispose
        /// stops it too.
        /// </summary>
        public TcpListener ThreadListener;
        /// <summary>
        /// Run flag shared by the reading loop in HandleConnection and the Heartbeat loop. The
        /// constructor sets it to true, and a failed heartbeat check, a read error or the end of
        /// the connection sets it to false; nothing in the class sets it back.
        /// </summary>
        public bool Flag;
        /// <summary>
        /// Raised on the thread running HandleConnection with each batch of complete frames,
        /// together with the _UcGuid and isFirst values last stored by GetOneFactorsFromScale.
        /// Delivered is set only after the handlers return.
        /// </summary>
        public event OnReciveDataFromCalmeniaClientDelegate OnReciveDataFromClient;
        /// <summary>
        /// Raised at the end of HandleConnection, and only when scaleIp and ThisPort are non-null,
        /// which in practice means a client was accepted and its endpoint read.
        /// </summary>
        public event OnDisconnectCalmeniaClientDelegate OnDisconnectCalmeniaClient;
        /// <summary>
        /// Raised once, right after the accepted client is added to
        /// Connections.ListcConnectionThreads and before the heartbeat starts.
        /// </summary>
        public event OnConnectCalmeniaClientDelegate OnConnectCalmeniaClient;
        /// <summary>
        /// Raised by SendProductListToScale for each product whose frame got an answer before its
        /// wait ran out.
        /// </summary>
        public event OnDeliveredProductToCalmeniaClientDelegate OnDeliveredProductToCalmeniaClient;
        /// <summary>
        /// Null until HandleConnection accepts a connection. IsConnected turns a null here into a
        /// false result, while OnSendDataToClient throws on it and the exception is rethrown to the
        /// caller.
        /// </summary>
        public TcpClient Client;
        /// <summary>
        /// Reply signal. The reading thread sets it after dispatching a frame, OnSendDataToClient
        /// clears it before each send, and WaitForResponce polls it and clears it once seen.
        /// </summary>
        bool Delivered;
        /// <summary>
        /// Runs Heartbeat as a background thread, so it does not keep the process alive.
        /// HandleConnection starts it, and nothing joins it.
        /// </summary>
        private Thread _heartbeatThread;
        /// <summary>
        /// Remote address of the accepted client as text, filled in by HandleConnection. While it
        /// is still null, the disconnect event is not raised.
        /// </summary>
        public string scaleIp;
        /// <summary>
        /// Remote port of the accepted client as text, which is the peer's side of the connection
        /// and not the listener's port. The local port is logged separately through
        /// CalmeniaLogger.LocalPort.
        /// </summary>
        public string ThisPort;
        // balanne house code sabt shode dar server
        public int BalanceCode;
        /// <summary>
        /// Scratch value that first holds the decoded read and then the frames about to be
        /// dispatched. Every read overwrites it, so only the reading thread can rely on its
        /// contents.
        /// </summary>
        private string receivedText;
        /// <summary>
        /// Tag supplied by GetOneFactorsFromScale and passed back with every dispatched frame until
        /// the next call replaces it.
        /// </summary>
        private Guid _UcGuid;

        /// <summary>
        /// data is the rebuilt text up to and including the last '$' seen, so one call can carry
        /// more than one frame. UcGuid and isFirst echo what GetOneFactorsFromScale stored.
        /// </summary>
        public delegate void OnReciveDataFromCalmeniaClientDelegate(string address, string port, string data, Guid UcGuid, bool isFirst);
        public delegate void OnDisconnectCalmeniaClientDelegate(string address, string port);
        public delegate void OnConnectCalmeniaClientDelegate(string address, string port);
        /// <summary>
        /// scaleName comes from the product (item.ScaleName), not from the ScaleName argument of
        /// SendProductListToScale, and scaleIp is the connection's remote address.
        /// </summary>
        public delegate void OnDeliveredProductToCalmeniaClientDelegate(string scaleName, string scaleIp, ProductModel product);

        /// <summary>
        /// Leaves the object waiting for a connection: Flag is on, Client and the heartbeat thread
        /// are unset, and BalanceCode starts at -1. ThreadListener and any connect handler must be
        /// in place before HandleConnection runs.
        /// </summary>
        public CalmeniaClientThread()
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.CalmeniaClientThread", null))
            {
                try
                {
                    Flag = true;
                    Client = null;
                    _heartbeatThread = null;
                    BalanceCode = -1;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Checks the link every 5000 ms while Flag is on, and clears Flag when Client is missing
        /// or IsConnected reports false. It closes nothing itself; the reading loop in
        /// HandleConnection sees the cleared Flag after its current Read returns and then does the
        /// shutdown. Each check writes one 'A' byte to the peer on the same socket that the command
        /// frames use.
        /// </summary>
        private void Heartbeat()
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.Heartbeat", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    while (Flag)
                    {
                        // The sleep comes first, so the first check happens 5000 ms after
                        // HandleConnection starts this thread, and a Flag cleared elsewhere is
                        // noticed up to 5000 ms late.
                        Thread.Sleep(5000);

                        if (Client == null)
                        {
                            Flag = false;
                        }

                        // Flag is never set back to true once cleared, so the loop ends after this
                        // pass whichever line cleared it.
                        if (!IsConnected()) Flag = false;
                    }
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Probes the connection by sending one ASCII 'A' byte, then reports Socket.Connected,
        /// which reflects the state as of that send. A send that throws is caught below and turns
        /// into false. The Poll calls use timeout -1, so each blocks until its condition holds;
        /// only the first one that succeeds prints, and only when logging is on.
        /// </summary>
        public bool IsConnected()
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.IsConnected", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    try
                    {
                        byte[] dataBytes = Encoding.ASCII.GetBytes("A");
                        __scope.Note("TCP_HEARTBEAT_TX", new { connectionLogId = ConnectionLogId, ascii = "A", dataBase64 = Convert.ToBase64String(dataBytes) });
                        // This send is synchronous and runs on the heartbeat thread, while command
                        // frames go through BeginSend from the caller's thread.
                        int sentHeartbeatBytes = Client.Client.Send(dataBytes);
                        __scope.Note("TCP_HEARTBEAT_SENT", new { connectionLogId = ConnectionLogId, requestedBytes = dataBytes.Length, sentBytes = sentHeartbeatBytes });

                        if (Client.Client.Poll(-1, SelectMode.SelectWrite))
                        {
                            if (CalmeniaLogger.Enabled)
                                Console.WriteLine("This Socket is writable.");
                        }
                        else if (Client.Client.Poll(-1, SelectMode.SelectRead))
                        {
                            if (CalmeniaLogger.Enabled)
                                Console.WriteLine("This Socket is readable.");
                        }
                        else if (Client.Client.Poll(-1, SelectMode.SelectError))
                        {
                            if (CalmeniaLogger.Enabled)
                                Console.WriteLine("This Socket has an error.");
                        }

                        // The value returned is the socket's Connected state after the probe send,
                        // not any of the Poll results above.
                        return __scope.Result(Client.Client.Connected);
                    }
                    catch (Exception __ex)
                    {
                        // Any failure in the probe, such as a socket that was reset or disposed,
                        // is logged here and reported as not connected instead of being thrown, so
                        // Heartbeat simply clears Flag.
                        __scope.Error("CAUGHT_EXCEPTION", __ex);
                        return __scope.Result(false);
                    }
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs for the whole life of one connection. It signals the caller, waits for one client,
        /// registers and announces it, and starts the heartbeat. It then reads until end of stream,
        /// a read error or a cleared Flag, closes everything and raises the disconnect event. state
        /// must be an AutoResetEvent; anything else throws at the cast and lands in the inner catch
        /// before any client is accepted.
        /// </summary>
        public void HandleConnection(Object state)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.HandleConnection", new { stateType = state?.GetType().FullName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    try
                    {
                        ((AutoResetEvent)state).Set();

                        // The event is set before this call, so the caller is released as soon as
                        // this code starts and does not wait for a client to connect.
                        // AcceptTcpClient then blocks until one arrives.
                        Client = ThreadListener.AcceptTcpClient();


                        // The stream is taken once and used for every Read below, and it is closed
                        // before Client during shutdown.
                        NetworkStream clientNetworkStream = Client.GetStream();
                        // The remote endpoint is read right after accept, so scaleIp and ThisPort
                        // are set before the connect event and before any frame is dispatched. The
                        // disconnect paths test them to know that a client was accepted.
                        this.ThisPort = ((IPEndPoint)Client.Client.RemoteEndPoint).Port.ToString();
                        this.scaleIp = ((IPEndPoint)Client.Client.RemoteEndPoint).Address.ToString();
                        __scope.Note("TCP_CONNECTED", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) });
                        // The instance registers itself in the shared
                        // Connections.ListcConnectionThreads right after accept; nothing in this
                        // class removes it again.
                        Connections.ListcConnectionThreads.Add(this);
                        if (OnConnectCalmeniaClient != null)
                            OnConnectCalmeniaClient(this.scaleIp, this.ThisPort);

                        // The heartbeat starts only after the client exists, since Heartbeat and
                        // IsConnected both use Client.
                        _heartbeatThread = new Thread(this.Heartbeat);
                        _heartbeatThread.IsBackground = true;
                        _heartbeatThread.Start();
                        // Holds text across reads until a '$' completes it. Because it is local,
                        // no other code sees a half-received frame, and it is logged as lastData
                        // on disconnect.
                        string pendingText = string.Empty;
                        // Flag is tested only between reads, so a Flag cleared by Heartbeat takes
                        // effect once the blocked Read returns data, end of stream or an error.
                        while (Flag == true)
                        {
                            try
                            {

                                // A new zeroed 1024-byte buffer on each pass means every byte past
                                // the i bytes read is zero. The whole buffer is decoded below, and
                                // those zeros become '\0' characters that the Replace removes; a
                                // real zero byte in the data is removed the same way.
                                byte[] bytes = new byte[1024];
                                // Read blocks until at least one byte arrives, the peer closes, or
                                // the socket fails, and i falls between 0 and 1024.
                                int i = clientNetworkStream.Read(bytes, 0, bytes.Length);
                                __scope.Note("TCP_RX_BYTES", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client), bytesRead = i, dataBase64 = Convert.ToBase64String(bytes, 0, i) });
                                // Read returns 0 only when the peer has closed its side, so this
                                // is the normal way out of the loop.
                                if (i == 0)
                                {
                                    __scope.Note("TCP_REMOTE_EOF", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort });
                                    break;
                                }

                                #region Try To Get Messages
                                try
                                {
                                    // On .NET 5, Encoding.GetEncoding(1256) needs the code-pages
                                    // provider from System.Text.Encoding.CodePages registered in
                                    // the process. If it is not registered, this throws, the catch
                                    // below empties pendingText, and the bytes just read are lost.
                                    this.receivedText = System.Text.Encoding.GetEncoding(1256).GetString(bytes);
                                    // The log decodes only the i bytes read, while receivedText
                                    // above decodes all 1024, so the logged text carries no
                                    // trailing '\0' padding.
                                    __scope.Note("TCP_RX_DECODED", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, decodedData = System.Text.Encoding.GetEncoding(1256).GetString(bytes, 0, i) });
                                    // A frame can span several reads, so text piles up in
                                    // pendingText until a '$' shows up, with '\0', CR and LF removed.
                                    // Example: reads "ab,c" and "d,$" give one callback with "ab,cd,$".
                                    // Everything up to the last '$' goes out together, a second
                                    // frame too if two arrived in one read; text after it stays in
                                    // pendingText as the start of the next frame.
                                    pendingText += this.receivedText.Replace("\0", "").Replace("\r", "").Replace("\n", "");
                                    // With no subscriber to OnReciveDataFromClient nothing is
                                    // dispatched. pendingText then keeps growing and Delivered is
                                    // never set, so every WaitForResponce runs to its timeout.
                                    if (OnReciveDataFromClient != null && pendingText != null && pendingText.Contains("$"))
                                    {
                                        // Example: pendingText "a,$b,$c" has its last '$' at index
                                        // 5, so Substring(0, 6) gives receivedText "a,$b,$", and
                                        // the next line leaves "c" in pendingText.
                                        this.receivedText = pendingText.Substring(0, pendingText.LastIndexOf('$') + 1);
                                        pendingText = pendingText.Substring(this.receivedText.Length);
                                        __scope.Note("TCP_RX_FRAME", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, data = this.receivedText, _UcGuid, isFirst });
                                        // The handler runs on this reading thread, so no new bytes
                                        // are read while it runs. A handler that throws lands in
                                        // the catch below, which drops pendingText and leaves
                                        // Delivered unset, so the waiting command times out.
                                        OnReciveDataFromClient(scaleIp, ThisPort, this.receivedText, this._UcGuid, isFirst);
                                        // The flag is set after the handler returns, so
                                        // WaitForResponce returns only once the handler has
                                        // finished with the frame.
                                        Delivered = true;
                                        __scope.Note("DELIVERED_FLAG_SET", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort });
                                    }
                                }
                                catch (Exception __ex)
                                {
                                    __scope.Error("CAUGHT_EXCEPTION", __ex);
                                    // Clearing pendingText throws away any partial frame, so the
                                    // next frame starts fresh instead of being joined to text that
                                    // failed to decode or dispatch.
                                    pendingText = string.Empty;
                                   
                                }
                                #endregion


                            }
                            catch (Exception __ex)
                            {
                                __scope.Error("CAUGHT_EXCEPTION", __ex);
                                // An exception from Read itself, such as one from a reset or
                                // closed socket, ends the loop through Flag instead of being
                                // rethrown, so the shutdown code below still runs.
                                Flag = false;
                            }
                        }
                        // Flag is cleared here as well because the end-of-stream break leaves it
                        // set, and the heartbeat loop needs it false to stop.
                        Flag = false;
                        __scope.Note("TCP_DISCONNECT", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, lastData = pendingText });
                        // Shutdown runs in order: stream, then client, then listener, and the
                        // disconnect event last, so handlers see a connection that is already
                        // closed. Stopping the listener means this instance serves one client
                        // only.
                        clientNetworkStream.Close();
                        Client.Close();
                        ThreadListener.Stop();
                        if (OnDisconnectCalmeniaClient != null && scaleIp != null && ThisPort != null)
                        {

                            OnDisconnectCalmeniaClient(this.scaleIp, this.ThisPort);
                        }
                    }
                    catch (Exception __ex)
                    {
                        // Reached on failures before or around accept, such as a state of the
                        // wrong type or a listener that is not running, and on failures in the
                        // closing steps above. Flag is cleared so that the heartbeat, if it was
                        // started, stops too.
                        __scope.Error("CAUGHT_EXCEPTION", __ex);
                        Flag = false;
                        // Client is still null when the failure came before accept, hence the
                        // null-conditional close.
                        Client?.Close();
                        if (OnDisconnectCalmeniaClient != null && scaleIp != null && ThisPort != null)
                        {
                            OnDisconnectCalmeniaClient(this.scaleIp, this.ThisPort);
                        }
                        // On this path the listener is stopped after the disconnect event. If
                        // ThreadListener itself is null, this throws into the outer catch and is
                        // rethrown.
                        ThreadListener.Stop();
                    }
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Encodes data in code page 1256 and queues it with BeginSend, returning before the bytes
        /// are on the wire; SendData finishes the send on completion. Nothing here waits for a
        /// reply, so callers pair it with WaitForResponce. If Client is no longer connected, only a
        /// warning is logged and nothing is sent, while a null Client throws and is rethrown.
        /// </summary>
        public void OnSendDataToClient(string data)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.OnSendDataToClient", new { data, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    // Carries the socket, a per-send id and the byte count to SendData, so the
                    // completion ends the right send and ties its log entries to the attempt
                    // logged here.
                    var state = new LoggedSendState();
                    // Encoding happens once, and the same bytes are both logged as base64 and
                    // sent, so the log shows exactly what went out.
                    byte[] data_byte = System.Text.Encoding.GetEncoding(1256).GetBytes(data);
                    string txId = Guid.NewGuid().ToString("N");
                    __scope.Note("TCP_TX_ATTEMPT", new { connectionLogId = ConnectionLogId, txId, scaleIp, port = ThisPort, data, requestedBytes = data_byte.Length, dataBase64 = Convert.ToBase64String(data_byte) });
                    // A frame that came before this request, such as a reply after its wait timed
                    // out, must not answer the wait that follows.
                    Delivered = false;
                    // Connected reflects the last socket operation, so a connection that dropped
                    // silently can still pass this check; the failure then shows up later in the
                    // send or on the read side.
                    if (Client.Connected)
                    {
                        state.Socket = Client.Client;
                        state.TxId = txId;
                        state.Length = data_byte.Length;
                        // If BeginSend completes at once it can call SendData on this thread
                        // before returning, so TCP_TX_SOCKET_SENT may appear in the log before
                        // TCP_TX_QUEUED.
                        Client.Client.BeginSend(data_byte, 0, data_byte.Length, SocketFlags.None, SendData, state);
                        __scope.Note("TCP_TX_QUEUED", new { connectionLogId = ConnectionLogId, txId });
                    }
                    else
                    {
                        // There is no exception and no retry, so the caller's following
                        // WaitForResponce runs to its timeout unless a frame arrives anyway.
                        __scope.Warning("TCP_TX_SKIPPED_DISCONNECTED", new { connectionLogId = ConnectionLogId, txId, scaleIp, port = ThisPort });
                    }
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Completion callback for BeginSend: it ends the send on the socket stored in the state
        /// and compares the bytes sent with the encoded length. A short send is only logged as
        /// TCP_TX_PARTIAL, and the rest of the frame is not resent.
        /// </summary>
        private void SendData(IAsyncResult iar)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SendData", new { asyncStateType = iar?.AsyncState?.GetType().FullName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    var state = (LoggedSendState)iar.AsyncState;
                    __scope.Note("TCP_TX_CALLBACK", new { connectionLogId = ConnectionLogId, txId = state.TxId, requestedBytes = state.Length });
                    // A send that failed asynchronously throws at EndSend, so errors such as a
                    // reset connection surface here and not in OnSendDataToClient.
                    var sentBytesLength = state.Socket.EndSend(iar);
                    var logFields = new { connectionLogId = ConnectionLogId, txId = state.TxId, requestedBytes = state.Length, sentBytes = sentBytesLength, scaleIp, port = ThisPort };
                    if (sentBytesLength != state.Length)
                    {
                        __scope.Warning("TCP_TX_PARTIAL", logFields);
                    }
                    else
                    {
                        __scope.Note("TCP_TX_SOCKET_SENT", logFields);
                    }
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    // A send that failed at once runs this inside BeginSend, which hands the
                    // exception to the sender. One that failed later runs it on a pool thread,
                    // where a rethrow would end the process.
                    if (iar.CompletedSynchronously)
                        throw;
                }
            }
        }

        /// <summary>
        /// Blocks the calling thread until the reading thread reports a frame or count polls pass.
        /// A result of true means at least one frame arrived after the send was started, not that
        /// the frame answers this request or reports success. Only SendProductListToScale and
        /// GetUnReadFactorsFromScale look at the result.
        /// </summary>
        bool WaitForResponce(int count = 60)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.WaitForResponce", new { count, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    int tryCount = 0;
                    // Polls every 100 ms and gives up once tryCount equals count, so the
                    // default 60 gives about 6000 ms and 150 gives about 15000 ms. count must be
                    // positive: with zero or less the counter never equals it, and the wait lasts
                    // until a frame arrives. OnSendDataToClient clears Delivered, so only a frame
                    // that came after the request ends the wait.
                    while (this.Delivered == false)
                    {
                        Thread.Sleep(100);
                        tryCount++;
                        if (tryCount == count)
                        {
                            __scope.Warning("TCP_RESPONSE_TIMEOUT", new
                            {
                                connectionLogId = ConnectionLogId,
                                scaleIp,
                                port = ThisPort,
                                timeoutCount = count,
                                elapsedMs = tryCount * 100
                            });
                            return __scope.Result(false);//There is a problem!
                        }
                    }
                    // Clearing the flag here consumes the signal, so each frame satisfies one
                    // wait. A late reply that arrives after a timeout sets it again, and the next
                    // request's send clears it.
                    Delivered = false;
                    // elapsedMs is tryCount times 100, so a frame seen after three polls logs 300
                    // even though it may have arrived at any point in the last 100 ms.
                    __scope.Note("TCP_RESPONSE_FLAG_OBSERVED", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, elapsedMs = tryCount * 100 });
                    return __scope.Result(true);//normal responce 
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Uploads products one frame each between StartConfigMode and StopConfigMode, in list
        /// order, waiting up to the default 6000 ms for each. A timeout does not stop the loop, but
        /// an exception from a send does, and then StopConfigMode is not sent. An empty list still
        /// sends the start and stop frames.
        /// </summary>
        public void SendProductListToScale(string ScaleName, List<ProductModel> productList)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SendProductListToScale", new { ScaleName, productList, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(ScaleName);
                    foreach (var item in productList)
                    {
                        // Example: ScaleName "1", MemoryNumber "5", Price 1200, Name "Tea", a Type
                        // whose int value is 2, Code "7" and BarCode "99" give
                        // "@S1,I7,A5,D[1200][Tea][2][7][99],$". Fields are joined in their default
                        // string forms with no escaping, so a ']' or '$' inside a name goes out as
                        // part of the frame.
                        this.OnSendDataToClient("@S" + item.ScaleName + ",I7,A" + item.MemoryNumber + ",D[" + item.Price + "][" + item.Name + "][" + ((int)item.Type).ToString() + "][" + item.Code + "][" + item.BarCode + "],$");
                        // A product whose reply times out is skipped without an event and the loop
                        // moves on. Only answered items raise OnDeliveredProductToCalmeniaClient.
                        if (this.WaitForResponce() == true)
                        {
                            if (OnDeliveredProductToCalmeniaClient != null)
                            {
                                OnDeliveredProductToCalmeniaClient(item.ScaleName, this.scaleIp, item);
                            }
                        }
                    }
                    // Sent after the last product even when every product timed out.
                    this.StopConfigMode(ScaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Sends one fixed frame without config mode and returns at once without waiting. Any reply
        /// is still dispatched by the reading thread, and the next send clears the Delivered flag
        /// it sets.
        /// </summary>
        public void CallCalmeniaScale()
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.CallCalmeniaScale", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.OnSendDataToClient("@S1,I255,A0,D0,$");
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Opening frame for the bracketed commands. It waits for a reply but ignores the result,
        /// so the command that follows is sent whether or not the peer answered within 6000 ms.
        /// With no answers at all, a bracketed command takes about 18000 ms: three default waits of
        /// 6000 ms.
        /// </summary>
        private void StartConfigMode(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.StartConfigMode", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.OnSendDataToClient("@S" + scaleName + ",I254,D0,$");
                    this.WaitForResponce();
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Closing frame that matches StartConfigMode; it also waits up to 6000 ms and ignores the
        /// outcome.
        /// </summary>
        private void StopConfigMode(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.StopConfigMode", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.OnSendDataToClient("@S" + scaleName + ",I252,D0,$");
                    this.WaitForResponce();
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stores UcGuid and isFirst before sending, so the reading thread passes them to
        /// OnReciveDataFromClient with the reply. They stay in place for every later frame until
        /// the next call. No config-mode frames surround this request, and the wait result is
        /// ignored.
        /// </summary>
        public void GetOneFactorsFromScale(string scaleName, string memoryNumber, Guid UcGuid, bool isFirst)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetOneFactorsFromScale", new { scaleName, memoryNumber, UcGuid, isFirst, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this._UcGuid = UcGuid;
                    this.isFirst = isFirst;
                    // Example: scaleName "1" and memoryNumber "12" give "@S1,I200,A12,D0,$".
                    this.OnSendDataToClient("@S" + scaleName + ",I200,A" + memoryNumber + ",D0,$");
                    this.WaitForResponce();
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Repeats one request and acknowledges each answered one until a request gets no frame
        /// within 6000 ms. Example: three answers followed by silence mean four requests and three
        /// acknowledgements, and the call ends about 6000 ms after the fourth request. If the peer
        /// answers every request, the loop does not end.
        /// </summary>
        public void GetUnReadFactorsFromScale(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetUnReadFactorsFromScale", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    bool isSuccess;

                    do
                    {
                        this.OnSendDataToClient("@S" + scaleName + ",I206,A0,D0,$");

                        isSuccess = this.WaitForResponce();
                        if (isSuccess == true)
                        {
                            // The acknowledgement carries this.MemoryNumber, which this class
                            // never sets. Its own wait result is ignored, so a missed
                            // acknowledgement does not stop the loop.
                            this.SendAckFactorToScale(scaleName, this.MemoryNumber);
                        }

                    } while (isSuccess == true);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SendAckFactorToScale(string scaleName, string memoryNumber)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SendAckFactorToScale", new { scaleName, memoryNumber, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.OnSendDataToClient("@S" + scaleName + ",I204,A" + memoryNumber + ",D0,$");
                    this.WaitForResponce();
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetProductListFromScale(string scaleName, string startIndex, string offset)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetProductListFromScale", new { scaleName, startIndex, offset, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I9,A" + startIndex + ",D" + offset + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same bracketed pattern as the other single-command methods below: start frame, the
        /// command, one default wait, stop frame. The reply reaches the program only through
        /// OnReciveDataFromClient.
        /// </summary>
        public void GetDisplayInfo(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetDisplayInfo", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I100,A0,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetDateTime(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetDateTime", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I101,A0,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// DisablePassword, EnablePassword, SetPassword and GetPassword all send I102 and differ
        /// only in the A field, 0 to 3; only SetPassword fills the D field.
        /// </summary>
        public void DisablePassword(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.DisablePassword", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I102,A0,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void EnablePassword(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.EnablePassword", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I102,A1,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Only scaleName goes into this method's log scope. password is placed in the D field as
        /// given, so a null password gives an empty D field.
        /// </summary>
        public void SetPassword(string scaleName, string password)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetPassword", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I102,A2,D" + password + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Asks with A3; like every getter here, the value comes back only as text through
        /// OnReciveDataFromClient.
        /// </summary>
        public void GetPassword(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetPassword", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I102,A3,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same bracketed pattern with I103, and nothing is returned to the caller.
        /// </summary>
        public void GetScaleSerialNumber(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetScaleSerialNumber", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I103,A0,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// GetPhone1 to GetPhone3, GetHeaderLine1 and 2, and GetFooterLine1 and 2 all send I104 and
        /// differ only in the A field, which runs from 0 to 6 in that order.
        /// </summary>
        public void GetPhone1(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetPhone1", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A0,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetPhone2(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetPhone2", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A1,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetPhone3(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetPhone3", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A2,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetHeaderLine1(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetHeaderLine1", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A3,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetHeaderLine2(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetHeaderLine2", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A4,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetFooterLine1(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetFooterLine1", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A5,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void GetFooterLine2(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetFooterLine2", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I104,A6,D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// The setters SetPhone1 through SetFooterLine2 mirror the getters: they send I105 with the
        /// same A values 0 to 6 and carry the new text in the D field.
        /// </summary>
        public void SetPhone1(string scaleName, string Phone1)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetPhone1", new { scaleName, Phone1, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    // The value goes in as given: a null Phone1 becomes an empty D field
                    // ("@S1,I105,A0,D,$" for scaleName "1"), and a ',' or '$' inside it is not
                    // escaped.
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A0,D" + Phone1 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetPhone2(string scaleName, string Phone2)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetPhone2", new { scaleName, Phone2, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A1,D" + Phone2 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetPhone3(string scaleName, string Phone3)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetPhone3", new { scaleName, Phone3, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A2,D" + Phone3 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetHeaderLine1(string scaleName, string HeaderLine1)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetHeaderLine1", new { scaleName, HeaderLine1, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A3,D" + HeaderLine1 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetHeaderLine2(string scaleName, string HeaderLine2)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetHeaderLine2", new { scaleName, HeaderLine2, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A4,D" + HeaderLine2 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetFooterLine1(string scaleName, string FooterLine1)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetFooterLine1", new { scaleName, FooterLine1, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A5,D" + FooterLine1 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetFooterLine2(string scaleName, string FooterLine2)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetFooterLine2", new { scaleName, FooterLine2, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I105,A6,D" + FooterLine2 + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        public void SetDailySaleState(string scaleName, string State)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetDailySaleState", new { scaleName, State, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I107,A" + State + ",D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// memoryNumber selects the product through the A field, and the product data comes back
        /// only through OnReciveDataFromClient.
        /// </summary>
        public void GetProductByMemoryNumber(string scaleName, string memoryNumber)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.GetProductByMemoryNumber", new { scaleName, memoryNumber, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);    
                    this.OnSendDataToClient("@S" + scaleName + ",I8,A" + memoryNumber + ",D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Removes one product chosen by the A field. No product event is raised, and the caller is
        /// not told whether the peer answered.
        /// </summary>
        public void ClearProductFromScaleByMemoryNumber(string scaleName, string MemoryNumber)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.ClearProductFromScaleByMemoryNumber", new { scaleName, MemoryNumber, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);      
                    this.OnSendDataToClient("@S" + scaleName + ",I10,A" + MemoryNumber + ",D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Same pattern as the other bracketed commands, but the wait after the clear lasts 150
        /// polls instead of 60. With no answers at all, the call takes about 6000 + 15000 + 6000 =
        /// 27000 ms.
        /// </summary>
        public void ClearAllProductFromMemory(string scaleName)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.ClearAllProductFromMemory", new { scaleName, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I12,A0,D0,$");
                    this.WaitForResponce(150);
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// startMemoryNumberFrom goes in the A field, and the number found, if any, is reported
        /// only in the reply frame.
        /// </summary>
        public void FindFirstBlankMemoryNumber(string scaleName, string startMemoryNumberFrom)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.FindFirstBlankMemoryNumber", new { scaleName, startMemoryNumberFrom, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I11,A" + startMemoryNumberFrom + ",D0,$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// dateTime goes into the D field exactly as given. This class applies no format or check,
        /// so the caller supplies the text the peer expects.
        /// </summary>
        public void SetRealTimeClock(string scaleName, string dateTime)
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.SetRealTimeClock", new { scaleName, dateTime, connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    this.StartConfigMode(scaleName);
                    this.OnSendDataToClient("@S" + scaleName + ",I99,A0,D" + dateTime + ",$");
                    this.WaitForResponce();
                    this.StopConfigMode(scaleName);
                    return;
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }


        /// <summary>
        /// Starts as true and is overwritten only by GetOneFactorsFromScale. Its current value is
        /// passed with every frame dispatched by the reading thread.
        /// </summary>
        private bool isFirst = true;

        /// <summary>
        /// Disposes the client and stops the listener. Flag is left as it is, the threads are not
        /// joined, and no disconnect event is raised here.
        /// </summary>
        public void Dispose()
        {
            using (var __scope = CalmeniaLogger.Begin("CalmeniaClientThread.Dispose", new { connectionLogId = ConnectionLogId, scaleIp, port = ThisPort, localPort = CalmeniaLogger.LocalPort(Client) }))
            {
                try
                {
                    // The null-conditional calls let Dispose run before any client was accepted or
                    // before a listener was assigned.
                    Client?.Dispose();
                    ThreadListener?.Stop();
                }
                catch (Exception __ex)
                {
                    __scope.Error("UNHANDLED_EXCEPTION", __ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Per-send state passed through BeginSend's state argument to SendData. Each
        /// OnSendDataToClient call makes a new instance, so sends in flight at the same time do not
        /// share one.
        /// </summary>
        private sealed class LoggedSendState
        {
            /// <summary>
            /// The socket the send was started on; EndSend is called on this same socket.
            /// </summary>
            public Socket Socket;
            /// <summary>
            /// Matches the txId of the TCP_TX_ATTEMPT and TCP_TX_QUEUED entries for the same send.
            /// </summary>
            public string TxId;
            /// <summary>
            /// The encoded length requested, compared with the count from EndSend to detect a short
            /// send.
            /// </summary>
            public int Length;
        }
    }
}
