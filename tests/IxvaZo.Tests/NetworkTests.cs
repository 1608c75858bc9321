/*
 * Tests BNetHttpClient and WebClientCore against TestHttpServer, which answers each request with
 * the next raw reply in its queue. The replies cover Content-Length and chunked bodies, replies
 * split across delayed writes, and retries on 5xx but not on 404. Other cases are reconnecting
 * after the server closed a pooled connection and refusing an HTTP/1.0 status line.
 * JsonRPCResult.TryGet is checked for a result that fits the target type and one that does not.
 */
using IxvaZo.Network;
using System.Net;
using System.Text;
using WebResponse = IxvaZo.Network.WebResponse;

namespace IxvaZo.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// RetryInterval 0 keeps the retry test from waiting between attempts.
        /// </summary>
        private static BNetHttpClient NewClient() => new BNetHttpClient(TimeSpan.FromSeconds(5)) { RetryInterval = 0 };

        /// <summary>
        /// Decodes the buffered body that the client collected in OutputMemoryStream.
        /// </summary>
        private static string Body(BNetHttpResponse p_Response) => Encoding.UTF8.GetString(p_Response.OutputMemoryStream.ToArray());

        [Fact]
        public void Get_ReadsAContentLengthBody()
        {
            using TestHttpServer l_Server = new TestHttpServer("HTTP/1.1 200 OK\r\nContent-Length: 5\r\n\r\nhello");

            BNetHttpResponse l_Response = NewClient().Get(new Uri(l_Server.Url));

            Assert.True(l_Response.IsSuccessStatusCode);
            Assert.True(l_Response.FullyParsed);
            Assert.Equal("hello", Body(l_Response));
        }

        [Fact]
        public async Task WebClientCore_ReadsAChunkedBody()
        {
            using TestHttpServer l_Server = new TestHttpServer("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n5\r\nhello\r\n6\r\n world\r\n0\r\n\r\n");
            // Turns the callback into a task, and WaitAsync fails the test after 10 seconds
            // instead of hanging if the callback never runs.
            TaskCompletionSource<WebResponse> l_Done = new TaskCompletionSource<WebResponse>();

            // The two chunks, 5 and 6 bytes, must be joined into "hello world".
            WebClientCore.GlobalClient.GetAsync(l_Server.Url, CancellationToken.None, l_Done.SetResult);

            WebResponse l_Response = await l_Done.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(l_Response.IsSuccessStatusCode);
            Assert.Equal("hello world", l_Response.BodyString);
        }

        /// <summary>
        /// Each '|' makes the server pause 100 ms, so a header name or the chunked terminator
        /// arrives split. The 304 case sends Content-Length 5 with no body, and the response must
        /// still end as fully parsed with an empty body.
        /// </summary>
        [Theory]
        [InlineData("HTTP/1.1 200 OK\r\nContent-Le|ngth: 2\r\n\r\nok", HttpStatusCode.OK, "ok")]
        [InlineData("HTTP/1.1 200 OK\r\nSet-Cookie: a=1\r\nSet-Cookie: b=2\r\nContent-Length: 2\r\n\r\nok", HttpStatusCode.OK, "ok")]
        [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nok\r\n0\r\n|\r\n", HttpStatusCode.OK, "ok")]
        [InlineData("HTTP/1.1 304 Not Modified\r\nContent-Length: 5\r\n\r\n", HttpStatusCode.NotModified, "")]
        public void Get_ReadsTheWholeReplyAndNoMore(string p_Reply, HttpStatusCode p_StatusCode, string p_Body)
        {
            using TestHttpServer l_Server = new TestHttpServer(p_Reply);

            BNetHttpResponse l_Response = NewClient().Get(new Uri(l_Server.Url), null, true);

            Assert.Equal(p_StatusCode, l_Response.StatusCode);
            Assert.True(l_Response.FullyParsed);
            Assert.Equal(p_Body, Body(l_Response));
        }

        [Fact]
        public void Get_GivesA404BackWithoutRetrying()
        {
            using TestHttpServer l_Server = new TestHttpServer("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n", "HTTP/1.1 200 OK\r\nContent-Length: 0\r\n\r\n");

            // A second reply is queued, so Requests staying at 1 shows the 404 was returned
            // without another attempt.
            BNetHttpResponse l_Response = NewClient().Get(new Uri(l_Server.Url));

            Assert.Equal(HttpStatusCode.NotFound, l_Response.StatusCode);
            Assert.Equal(1, l_Server.Requests);
        }

        [Fact]
        public void Get_TriesA5xxAgain()
        {
            using TestHttpServer l_Server = new TestHttpServer("HTTP/1.1 503 Busy\r\nContent-Length: 0\r\n\r\n", "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok");

            // The 503 is retried, and the 200 from the second request is what comes back.
            BNetHttpResponse l_Response = NewClient().Get(new Uri(l_Server.Url));

            Assert.True(l_Response.IsSuccessStatusCode);
            Assert.Equal("ok", Body(l_Response));
            Assert.Equal(2, l_Server.Requests);
        }

        [Fact]
        public void Get_ReconnectsWhenThePooledConnectionWasClosed()
        {
            const string l_Reply = "HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\nok";
            using TestHttpServer l_Server = new TestHttpServer(l_Reply, l_Reply) { CloseAfterReply = true };
            BNetHttpClient l_Client = NewClient();

            Assert.True(l_Client.Get(new Uri(l_Server.Url)).IsSuccessStatusCode);
            // Gives the server time to close the connection before the client reuses it from its
            // pool.
            Thread.Sleep(200);
            BNetHttpResponse l_Response = l_Client.Get(new Uri(l_Server.Url));

            Assert.True(l_Response.IsSuccessStatusCode, l_Response.ReasonPhrase);
            Assert.Equal("ok", Body(l_Response));
        }

        [Fact]
        public void Get_RefusesAMalformedStatusLine()
        {
            using TestHttpServer l_Server = new TestHttpServer("HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n", "HTTP/1.0 200 OK\r\nContent-Length: 0\r\n\r\n");

            BNetHttpResponse l_Response = NewClient().Get(new Uri(l_Server.Url));

            Assert.False(l_Response.IsSuccessStatusCode);
            // A rejected status line yields status code -1, and the reason phrase names the
            // HTTP/1.0 it found.
            Assert.Equal((HttpStatusCode)(-1), l_Response.StatusCode);
            Assert.Contains("HTTP/1.0", l_Response.ReasonPhrase);
        }

        [Fact]
        public void JsonRPCResult_TryGet_TellsWhetherTheResultFits()
        {
            JsonRPCResult l_Fits = new JsonRPCResult { Result = Newtonsoft.Json.Linq.JObject.Parse("{\"Number\":3}") };
            // "three" cannot become an int, so TryGet into Payload returns false for this result.
            JsonRPCResult l_DoesNotFit = new JsonRPCResult { Result = Newtonsoft.Json.Linq.JObject.Parse("{\"Number\":\"three\"}") };

            Assert.True(l_Fits.TryGet(out Payload l_Payload));
            Assert.Equal(3, l_Payload.Number);
            Assert.False(l_DoesNotFit.TryGet(out Payload _));
        }

        /// <summary>
        /// Target type for TryGet, whose int field Number decides whether a result fits.
        /// </summary>
        public class Payload
        {
            public int Number;
        }
    }
}
