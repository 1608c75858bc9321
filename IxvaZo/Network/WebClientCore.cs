namespace IxvaZo.Network
{
    /// <summary>
    /// Takes a URL string and hands the request on to BNetHttpClient.GlobalClient.
    /// </summary>
    public class WebClientCore
    {
        public static readonly WebClientCore GlobalClient = new WebClientCore();

        public void GetAsync(string p_URL, CancellationToken p_Token, Action<WebResponse> p_Callback, bool p_NoRetry = false)
        {
            BNetHttpClient.GlobalClient.GetAsync(new Uri(p_URL), p_Token, (BNetHttpResponse p_Response) => p_Callback?.Invoke(new WebResponse(p_Response)), null, p_NoRetry);
        }
    }
}
