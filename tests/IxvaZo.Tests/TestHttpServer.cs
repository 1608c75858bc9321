using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxvaZo.Tests
{
    /// <summary>
    /// An HTTP/1.1 server on 127.0.0.1 that answers each request with the next of the given raw
    /// replies, keeping the connection open between them. A '|' in a reply splits it into writes
    /// 100 ms apart, so the client reads it in pieces.
    /// </summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Queue<string> m_Replies;
        public int Requests;
        /// <summary>
        /// Closes each connection after its first reply, as a server does with an idle one.
        /// </summary>
        public bool CloseAfterReply;

        public string Url => $"http://127.0.0.1:{((IPEndPoint)m_Listener.LocalEndpoint).Port}/file";

        public TestHttpServer(params string[] p_Replies)
        {
            m_Replies = new Queue<string>(p_Replies);
            m_Listener.Start();
            Task.Run(AcceptLoop);
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient l_Client;
                try { l_Client = await m_Listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(l_Client));
            }
        }

        private void Serve(TcpClient p_Client)
        {
            using (p_Client)
            {
                NetworkStream l_Stream = p_Client.GetStream();
                string l_Request = string.Empty;
                byte[] l_Buffer = new byte[4096];
                int l_Read;
                while ((l_Read = l_Stream.Read(l_Buffer, 0, l_Buffer.Length)) > 0)
                {
                    l_Request += Encoding.ASCII.GetString(l_Buffer, 0, l_Read);
                    if (!l_Request.Contains("\r\n\r\n"))
                        continue;
                    l_Request = string.Empty;
                    string l_Reply;
                    lock (m_Replies)
                    {
                        Requests++;
                        if (!m_Replies.TryDequeue(out l_Reply))
                            return;
                    }
                    string[] l_Parts = l_Reply.Split('|');
                    for (int i = 0; i < l_Parts.Length; i++)
                    {
                        if (i > 0)
                            Thread.Sleep(100);
                        byte[] l_Bytes = Encoding.ASCII.GetBytes(l_Parts[i]);
                        l_Stream.Write(l_Bytes, 0, l_Bytes.Length);
                    }
                    if (CloseAfterReply)
                        return;
                }
            }
        }

        public void Dispose()
        {
            m_Listener.Stop();
        }
    }
}
