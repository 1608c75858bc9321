/*
 * Sends HTTP/1.1 requests over raw TCP or TLS sockets, keeps a pool of open connections, and
 * retries failed requests. Get blocks on DoRequest, while GetAsync awaits it and hands the result
 * to a callback. In each attempt, DoRequest takes a connection from GetOrCreateConnection, writes
 * the request with BNetHttpRequest.Send, and reads a BNetHttpResponse. ReleaseConnection then
 * returns the connection to the pool, or closes it if the attempt errored or the response was not
 * fully parsed. The pool lives in m_Connections, guarded by locking that dictionary, and a
 * connection flagged InUse belongs to one request at a time. m_WaitTimeOut bounds connect plus TLS
 * handshake as one deadline, and also each socket read and write.
 */
using IxvaZo.Misc;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;

namespace IxvaZo.Network
{
    public class BNetHttpClient
    {
        /// <summary>
        /// p_Try is the zero-based attempt index and p_TryMax is MaxRetry. At the start of each
        /// attempt the delegate is called with 0 bytes and a null size. During the read it receives
        /// the response's own counts, where the size may be null.
        /// </summary>
        public delegate void ProgressDelegate(int p_Try, int p_TryMax, ulong p_Downloaded, ulong? p_Size);

        /// <summary>
        /// Process-wide instance with a 10 second timeout. Every caller that uses it shares its
        /// connection pool.
        /// </summary>
        public static readonly BNetHttpClient GlobalClient = new BNetHttpClient(TimeSpan.FromSeconds(10));

        /// <summary>
        /// One pooled socket and its stream, either plain or TLS, with timestamps taken from
        /// Time.UnixTimeNowMS and a use count that the pool limits are checked against.
        /// </summary>
        internal class Connection
        {
            internal TcpClient Socket = null;
            internal Stream SocketStream = null;
            internal long OpenTime = 0;
            internal long LastUseTime = 0;
            internal int UseCount = 0;
            internal bool InUse = false;
            internal string Key = string.Empty;
            internal byte[] Buffer = new byte[BNetHttpConfig.ConnectionBufferSize];
            internal byte[] BufferAlt = new byte[BNetHttpConfig.ConnectionBufferSize];

            /// <summary>
            /// With the default limits, a connection opened at time 0 is invalid from time 300000
            /// onward, even if it was used a moment ago. It is also invalid after 60000 ms without
            /// use, after 1000 uses, or once the socket reports it is disconnected.
            /// </summary>
            internal bool IsInvalid(long p_CurrentTime)
            {
                return Socket == null
                || !Socket.Connected
                || UseCount >= BNetHttpConfig.ConnectionMaxUse
                || (p_CurrentTime - OpenTime) >= BNetHttpConfig.ConnectionMaxOpenTime
                || (p_CurrentTime - LastUseTime) >= BNetHttpConfig.ConnectionMaxIdleTime;
            }

            internal void Clear()
            {
                // This logs at Error level for every removal, including routine expiry of idle
                // connections.
                Logger.Log(ELogLevel.Error, "[CP_SDK.Network][BNetHttpClient.GetOrCreateConnection] Deleting a connection to " + Key);
                // Each close is wrapped in its own try, so a failing stream close does not stop
                // the socket from being closed.
                try { SocketStream?.Flush(); SocketStream?.Close(); SocketStream?.Dispose(); } catch (Exception) { }
                try { Socket?.Close(); Socket?.Dispose(); } catch (Exception) { }
            }
        }

        private TimeSpan m_WaitTimeOut;
        private Dictionary<string, List<Connection>> m_Connections = new Dictionary<string, List<Connection>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// MaxRetry counts total attempts, not extra ones. With 2, a failing request is tried
        /// twice.
        /// </summary>
        public int MaxRetry = 2;
        /// <summary>
        /// The wait between attempts, in seconds.
        /// </summary>
        public int RetryInterval = 5;

        public BNetHttpClient(TimeSpan p_WaitTimeOut)
        {
            m_WaitTimeOut = p_WaitTimeOut;
        }

        // with optional Outputstream, dose not filter the response
        public BNetHttpResponse Get(Uri p_Uri, Stream p_OutputStream = null, bool p_NoRetry = false, ProgressDelegate p_ProgressDelegate = null)
        {
            // l_Reply is filled by the callback. Because the token can never be cancelled, the
            // callback always runs and Get returns the last attempt's response, even a failed one.
            BNetHttpResponse l_Reply = null;
            Task<bool> l_Ret = DoRequest(
                "Get"
                , BNetHttpRequest.EMethod.GET
                , p_Uri
                , null
                , CancellationToken.None
                , (BNetHttpResponse p_Result) => { l_Reply = p_Result; }
                , p_OutputStream
                , p_NoRetry
                , p_ProgressDelegate
            );

            l_Ret.ConfigureAwait(false);
            // Blocks the calling thread until every attempt and every retry delay has finished.
            // With the defaults that is up to two attempts and two 5 second waits.
            l_Ret.Wait();
            return l_Reply;
        }

        // with optional Outputstream, dose not filter the response
        public async void GetAsync(Uri p_Uri, CancellationToken p_Token, Action<BNetHttpResponse> p_Callback, Stream p_OutputStream = null, bool p_NoRetry = false, ProgressDelegate p_ProgressDelegate = null)
        {
            // Because the method is async void, callers cannot await it. The result arrives only
            // through p_Callback, which is not called if p_Token is cancelled.
            await DoRequest("GetAsync", BNetHttpRequest.EMethod.GET, p_Uri, null, p_Token, p_Callback, p_OutputStream, p_NoRetry, p_ProgressDelegate).ConfigureAwait(false);
        }

        private async Task<bool> DoRequest(string p_DebugName, BNetHttpRequest.EMethod p_Method, Uri p_Uri, WebContent p_Content, CancellationToken p_Token, Action<BNetHttpResponse> p_Callback, Stream p_OutputStream, bool p_NoRetry, ProgressDelegate p_ProgressDelegate)
        {
            // Holds the response of the latest attempt, so when every attempt fails the callback
            // gets the last failure.
            BNetHttpResponse l_Response = null;
            int l_Retry = 0;
            for (; l_Retry < MaxRetry; l_Retry++)
            {
                if (p_Token.IsCancellationRequested)
                    break;

                try
                {
                    // Exceptions thrown by the caller's progress delegate are swallowed so they
                    // cannot abort the request.
                    p_ProgressDelegate?.Invoke(l_Retry, MaxRetry, 0, null);
                }
                catch
                {
                }

                BNetHttpRequest l_Request = new BNetHttpRequest(HttpVersion.Version11, p_Method, p_Uri);
                if (p_Token.IsCancellationRequested)
                    break;

                // A single deadline for this attempt covers both the TCP connect and the TLS
                // handshake of a new connection. A connection reused from the pool does not use
                // it.
                long l_EndTime = Time.UnixTimeNowMS() + (long)m_WaitTimeOut.TotalMilliseconds;

                Connection l_Connection = null;
                bool l_WasErrored = false;
                try
                {
                    // This can block, polling every 5 ms, while the host already has its maximum
                    // number of connections open and all are busy.
                    l_Connection = GetOrCreateConnection(p_Uri, l_EndTime);
                    if (p_Token.IsCancellationRequested)
                        break;

                    l_Request.Send(l_Connection);
                    if (p_Token.IsCancellationRequested)
                    {
                        // The reply is left unread, so the connection is closed, not pooled.
                        l_WasErrored = true;
                        break;
                    }

                    l_Response = new BNetHttpResponse(l_Request, p_OutputStream);
                    // Wraps the caller's delegate so that download progress also carries the
                    // current attempt number and MaxRetry.
                    l_Response.Read(l_Connection, p_ProgressDelegate != null ? new BNetHttpResponse.ProgressDelegate((ulong p_Downloaded, ulong? p_Size) => p_ProgressDelegate.Invoke(l_Retry, MaxRetry, p_Downloaded, p_Size)) : null);
                    if (!l_Response.IsSuccessStatusCode)
                    {
                        // This stops when the response says it should not be retried, or when the
                        // caller passed p_NoRetry. The failed response is still delivered to the
                        // callback.
                        if (!l_Response.ShouldRetry || p_NoRetry)
                        {
                            Logger.Log(ELogLevel.Debug, $"[CP_SDK.Network][BNetHttpClient.{p_DebugName}] Request {SafeURL(p_Uri)} failed with code {l_Response.StatusCode}:\"{l_Response.ReasonPhrase}\", not retrying");
                            break;
                        }
                        else
                        {
                            Logger.Log(ELogLevel.Debug, $"[CP_SDK.Network][BNetHttpClient.{p_DebugName}] Request {SafeURL(p_Uri)} failed with code {l_Response.StatusCode}:\"{l_Response.ReasonPhrase}\", next try in {RetryInterval} seconds...");
                            // Releasing here sets l_Connection to null through the ref, so the
                            // finally block's release that follows does nothing.
                            ReleaseConnection(ref l_Connection, l_WasErrored || !l_Response?.FullyParsed == true);
                            // The delay also runs after the last allowed attempt, before the loop
                            // ends.
                            await Task.Delay(RetryInterval * 1000).ConfigureAwait(false);
                            continue;
                        }
                    }
                    else //Request was successful
                    {
                        break;
                    }

                }
                catch (TimeoutException e)
                {
                    // A TimeoutException, such as a connect or handshake timeout from
                    // CreateConnection, becomes a synthetic 408 response. Because l_WasErrored is
                    // set, the connection is closed rather than pooled.
                    l_WasErrored = true;
                    l_Response = new BNetHttpResponse(l_Request, null);
                    l_Response.HandleError(HttpStatusCode.RequestTimeout, "Request had timeout: " + e.Message, e);
                    Logger.Log(ELogLevel.Debug, $"[CP_SDK.Network][BNetHttpClient.{p_DebugName}] Request {SafeURL(p_Uri)} failed with code {l_Response.StatusCode}:\"{l_Response.ReasonPhrase}\", next try in {RetryInterval} seconds...");
                    ReleaseConnection(ref l_Connection, l_WasErrored || !l_Response?.FullyParsed == true);
                    await Task.Delay(RetryInterval * 1000).ConfigureAwait(false);
                    continue;
                }
                catch (Exception e)
                {
                    l_WasErrored = true;
                    l_Response = new BNetHttpResponse(l_Request, null);
                    // Any other exception becomes a synthetic response with status code -1 and the
                    // exception's message.
                    l_Response.HandleError((HttpStatusCode)(-1), "Something wrong happenned: " + e.Message, e);
                    Logger.Log(ELogLevel.Debug, $"[CP_SDK.Network][BNetHttpClient.{p_DebugName}] Request {SafeURL(p_Uri)} failed with code {l_Response.StatusCode}:\"{l_Response.ReasonPhrase}\", next try in {RetryInterval} seconds...");
                    ReleaseConnection(ref l_Connection, l_WasErrored || !l_Response?.FullyParsed == true);
                    await Task.Delay(RetryInterval * 1000).ConfigureAwait(false);
                    continue;
                }
                finally
                {
                    // This catches the break paths. The connection closes if the attempt errored
                    // or the response was not fully parsed. With no response (null), the
                    // expression evaluates to false, so a connection taken just before a
                    // cancellation goes back to the pool.
                    ReleaseConnection(ref l_Connection, l_WasErrored || !l_Response?.FullyParsed == true);
                }
            }

            // When cancelled, the callback is skipped. The method returns true in every case, so
            // the return value carries no outcome.
            if (!p_Token.IsCancellationRequested)
                p_Callback?.Invoke(l_Response);

            return true;
        }

        private string SafeURL(Uri p_Uri)
        {
            string l_URL = p_Uri.OriginalString;
            if (l_URL.Contains("?"))
                l_URL = l_URL.Substring(0, l_URL.IndexOf("?"));
            return l_URL;
        }

        private Connection GetOrCreateConnection(Uri p_Uri, long p_EndTime)
        {
            string l_Key = $"{p_Uri.Scheme}://{p_Uri.Host}:{p_Uri.Port}";
            Connection l_ExistingConnection = null;
            bool l_CanCreateConnection = false;
            do
            {
                lock (m_Connections)
                {
                    if (m_Connections.TryGetValue(l_Key, out List<Connection> l_Connections))
                    {
                        long l_CurrentTime = Time.UnixTimeNowMS();
                        //We find if we have a free connection we can use
                        for (int i = 0; i < l_Connections.Count; i++)
                        {
                            if (l_Connections[i].InUse)
                            {
                                continue;
                            }

                            // An expired or dead connection that is not in use is closed and
                            // removed. The i-- makes the loop look again at the element that moved
                            // into this slot.
                            if (l_Connections[i].IsInvalid(l_CurrentTime))
                            {
                                Logger.Log(ELogLevel.Debug, "[CP_SDK.Network][BNetHttpClient.GetOrCreateConnection] Cleared a connection to " + l_Key);
                                l_Connections[i].Clear();
                                l_Connections.Remove(l_Connections[i]);
                                i--;
                                continue;
                            }

                            //We have an existing connection we can return
                            l_ExistingConnection = l_Connections[i];
                            // Marking the connection in use while still inside the lock means no
                            // other thread can take it too.
                            l_ExistingConnection.LastUseTime = Time.UnixTimeNowMS();
                            l_ExistingConnection.InUse = true;
                            l_ExistingConnection.UseCount++;
                            return l_ExistingConnection;
                        }

                        // The count includes connections other requests are using, so a new one is
                        // allowed only while the host has fewer than
                        // MaxConnectionPerHostPortScheme in total.
                        l_CanCreateConnection = l_Connections.Count < BNetHttpConfig.MaxConnectionPerHostPortScheme;
                    }
                    else
                    {
                        l_CanCreateConnection = true;
                    }
                } // lock

                // The sleep happens outside the lock so other threads can release connections in
                // the meantime. This wait has no limit from p_EndTime.
                if (!l_CanCreateConnection && l_ExistingConnection == null)
                    Thread.Sleep(5);
            } while (!l_CanCreateConnection && l_ExistingConnection == null);

            if (l_ExistingConnection != null)
                return l_ExistingConnection;

            Logger.Log(ELogLevel.Debug, "[CP_SDK.Network][BNetHttpClient.GetOrCreateConnection] Creating connection to " + l_Key);
            // Connecting runs outside the lock, so a slow connect does not hold up pool lookups
            // for other hosts.
            l_ExistingConnection = CreateConnection(p_Uri, p_EndTime);
            l_ExistingConnection.Key = l_Key;
            // The idle clock starts at the open time, so a fresh connection is counted as just
            // used.
            l_ExistingConnection.LastUseTime = l_ExistingConnection.OpenTime;
            l_ExistingConnection.InUse = true;
            l_ExistingConnection.UseCount = 1;
            lock (m_Connections)
            {
                // The connection is added to the pool already marked in use, so it becomes
                // available to others only after ReleaseConnection.
                if (m_Connections.TryGetValue(l_Key, out List<Connection> l_Connections))
                    l_Connections.Add(l_ExistingConnection);
                else
                    m_Connections.Add(l_Key, new List<Connection>() { l_ExistingConnection });
            }
            return l_ExistingConnection;
        }

        private Connection CreateConnection(Uri p_Uri, long p_EndTime)
        {
            Connection l_Connection = new Connection();
            l_Connection.Socket = new TcpClient();
            l_Connection.OpenTime = Time.UnixTimeNowMS();
            IAsyncResult l_IAsyncResult = null;
            try
            {
                l_IAsyncResult = l_Connection.Socket.BeginConnect(p_Uri.Host, p_Uri.Port, null, null);
                // The wait is limited to whatever time remains before p_EndTime, not the full
                // timeout.
                if (!l_IAsyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(p_EndTime - Time.UnixTimeNowMS()), false))
                {
                    try { l_Connection.Socket.Close(); l_Connection.Socket.Dispose(); l_Connection.Socket = null; } catch (Exception) { }
                    throw new TimeoutException($"Could not connect to host {p_Uri.Host}:{p_Uri.Port} in time!");
                }

                // A completed wait does not mean the connect succeeded, so the socket's Connected
                // state is checked as well.
                if (!l_Connection.Socket.Connected)
                {
                    try { l_Connection.Socket.Close(); l_Connection.Socket.Dispose(); l_Connection.Socket = null; } catch (Exception) { }
                    throw new Exception($"Could not connect to host {p_Uri.Host}:{p_Uri.Port}!");
                }

                l_Connection.Socket.EndConnect(l_IAsyncResult);
                l_IAsyncResult.AsyncWaitHandle.Close();
                l_IAsyncResult = null;

                l_Connection.Socket.ReceiveBufferSize = BNetHttpConfig.ConnectionBufferSize;
                l_Connection.Socket.SendBufferSize = BNetHttpConfig.ConnectionBufferSize;

                NetworkStream l_SocketStream = l_Connection.Socket.GetStream();
                // Every later read or write on this stream fails after m_WaitTimeOut, for example
                // 10000 ms for GlobalClient.
                l_SocketStream.ReadTimeout = (int)m_WaitTimeOut.TotalMilliseconds;
                l_SocketStream.WriteTimeout = (int)m_WaitTimeOut.TotalMilliseconds;

                // For https the stream is wrapped in TLS using the URI host as the server name and
                // the default certificate validation.
                if (p_Uri.Scheme == "https")
                {
                    SslStream l_SSLSocketStream = new SslStream(l_SocketStream);
                    try
                    {
                        l_IAsyncResult = l_SSLSocketStream.BeginAuthenticateAsClient(p_Uri.Host, null, null);
                        // The handshake shares the connect deadline, so it only gets the time the
                        // connect left unused.
                        if (!l_IAsyncResult.AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(p_EndTime - Time.UnixTimeNowMS()), false))
                        {
                            try { l_SSLSocketStream.Close(); l_SSLSocketStream.Dispose(); } catch (Exception) { }
                            try { l_Connection.Socket.Close(); l_Connection.Socket.Dispose(); l_Connection.Socket = null; } catch (Exception) { }
                            throw new TimeoutException($"Could not initiate ssl stream with host {p_Uri.Host}:{p_Uri.Port} in time!");
                        }

                        l_SSLSocketStream.EndAuthenticateAsClient(l_IAsyncResult);
                        l_Connection.SocketStream = l_SSLSocketStream;

                        l_IAsyncResult.AsyncWaitHandle.Close();
                        l_IAsyncResult = null;
                    }
                    catch (Exception)
                    {
                        try { l_SSLSocketStream.Close(); l_SSLSocketStream.Dispose(); l_SSLSocketStream = null; } catch (Exception) { }
                        throw;
                    }
                }
                else
                {
                    l_Connection.SocketStream = l_SocketStream;
                }
            }
            catch (Exception)
            {
                // On any failure the socket is closed and the exception is rethrown to DoRequest,
                // where it is turned into a synthetic error response.
                try { l_Connection.Socket.Close(); l_Connection.Socket.Dispose(); l_Connection.Socket = null; } catch (Exception) { }
                l_Connection = null;
                throw;
            }
            finally
            {
                // Closes the wait handle of any async operation still pending when an exception
                // interrupted the steps above.
                if (l_IAsyncResult != null)
                    l_IAsyncResult.AsyncWaitHandle?.Close();
            }
            return l_Connection;
        }

        private void ReleaseConnection(ref Connection p_Connection, bool p_ShouldClose)
        {
            // A null connection or one already released is ignored, so releasing twice is
            // harmless.
            if (p_Connection == null || !p_Connection.InUse)
            {
                return;
            }

            lock (m_Connections)
            {
                if (p_ShouldClose)
                {
                    // Closing removes the connection from its host list under the lock. The socket
                    // itself is then closed outside the lock.
                    if (m_Connections.TryGetValue(p_Connection.Key, out List<Connection> l_Connections))
                        l_Connections.Remove(p_Connection);
                }
                else
                {
                    // Keeping the connection only clears InUse, which lets the next
                    // GetOrCreateConnection for the same host reuse it.
                    p_Connection.InUse = false;
                }
            } // lock
            if (p_ShouldClose)
                p_Connection.Clear();
            // Clearing the caller's variable through the ref stops it from releasing or using the
            // connection again.
            p_Connection = null;
        }
    }
}
