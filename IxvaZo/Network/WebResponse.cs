using System.Text;

namespace IxvaZo.Network
{
    /// <summary>
    /// A finished BNetHttpResponse, with its body read as UTF-8.
    /// </summary>
    public class WebResponse
    {
        private readonly BNetHttpResponse m_Response;

        public bool IsSuccessStatusCode => m_Response != null && m_Response.IsSuccessStatusCode;
        public string BodyString => m_Response?.OutputMemoryStream == null ? null : Encoding.UTF8.GetString(m_Response.OutputMemoryStream.ToArray());

        public WebResponse(BNetHttpResponse p_Response)
        {
            m_Response = p_Response;
        }
    }
}
