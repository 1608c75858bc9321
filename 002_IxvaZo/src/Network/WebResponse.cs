using System.Text;

namespace IxvaZo.Network
{
    /// <summary>
    /// A finished BNetHttpResponse, with its body read as UTF-8.
    /// </summary>
    public class WebResponse
    {
        public BNetHttpResponse Response { get; private set; }

        public bool IsSuccessStatusCode => Response != null && Response.IsSuccessStatusCode;
        public string BodyString => Response?.OutputMemoryStream == null ? null : Encoding.UTF8.GetString(Response.OutputMemoryStream.ToArray());

        public WebResponse(BNetHttpResponse p_Response)
        {
            Response = p_Response;
        }
    }
}
