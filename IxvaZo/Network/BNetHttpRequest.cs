using System.Net;
using System.Text;

namespace IxvaZo.Network
{
    public class BNetHttpRequest
    {
        public enum EMethod
        {
            CONNECT,
            DELETE,
            GET,
            HEAD,
            OPTIONS,
            PATCH,
            POST,
            PUT,
            TRACE,
        }

        public Version ProtocolVersion { get; private set; } = HttpVersion.Unknown;
        public EMethod Method { get; private set; }
        public Uri RequestUri { get; private set; }


        public BNetHttpRequest(Version p_ProtocolVersion, EMethod p_Method, Uri p_RequestUri)
        {
            ProtocolVersion = p_ProtocolVersion;
            Method = p_Method;
            RequestUri = p_RequestUri;
        }

        internal bool Send(BNetHttpClient.Connection p_Connection)
        {
            StringBuilder l_RequestBuilder = new StringBuilder(1024);
            // The enum member name is the method token, so EMethod.GET becomes "GET". The path
            // keeps its query string.
            l_RequestBuilder.Append($"{Method} {RequestUri.PathAndQuery} HTTP/{ProtocolVersion.Major}.{ProtocolVersion.Minor}\r\n");
            l_RequestBuilder.Append($"Host: {RequestUri.Host}\r\n");
            l_RequestBuilder.Append("\r\n");

            byte[] l_Request = Encoding.ASCII.GetBytes(l_RequestBuilder.ToString());
            p_Connection.SocketStream.Write(l_Request, 0, l_Request.Length);
            // Returns true whenever the write completes. A failed or timed-out write throws to
            // DoRequest, which turns it into an error response.
            return true;
        }
    }

}
