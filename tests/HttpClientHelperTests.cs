/*
 * Tests HttpClientHelper's retrying GET against a local HttpListener that answers with scripted
 * statuses and a fixed JSON body. Each test counts the requests it served to check three things: a
 * failed answer is retried, three failures give an empty string, and a port with no listener gives
 * an empty string too. The retry delay is zero, so the tests don't wait between tries.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using _tellaLio.Helpers;
using Xunit;

namespace _tellaLio.Tests
{
    public class HttpClientHelperTests
    {
        private static int FreePort()
        {
            // Port 0 lets the system choose a free port, and stopping at once leaves it for
            // HttpListener to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Serves the fetch at a local address, answering the requests with the statuses in turn
        /// and then with the last one, and gives the body it got and how many requests were made.
        /// </summary>
        private static async Task<(string body, int requests)> Fetch(int maxRetries, params int[] statuses)
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            int requests = 0;
            // The serving loop runs unawaited and counts every answer, so requests is read only
            // after the fetch returns.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // Math.Min holds the last status once the list runs out. With {500, 200},
                    // request 1 gets 500 and every later request gets 200.
                    context.Response.StatusCode = statuses[Math.Min(requests++, statuses.Length - 1)];
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes("{\"pic\":\"a.gif\"}"));
                    context.Response.Close();
                }
            });
            string got = await new HttpClientHelper(maxRetries, TimeSpan.Zero).GetAsyncWithRetry(url);
            return (got, requests);
        }

        [Fact]
        public async Task RetriesAfterAFailedAnswer()
        {
            var (body, requests) = await Fetch(3, 500, 200);
            Assert.Equal("{\"pic\":\"a.gif\"}", body);
            Assert.Equal(2, requests);
        }

        [Fact]
        public async Task GivesEmptyAfterMaxRetriesFailedAnswers()
        {
            // The lone 500 answers every request, so all three tries fail.
            var (body, requests) = await Fetch(3, 500);
            Assert.Equal("", body);
            Assert.Equal(3, requests);
        }

        [Fact]
        public async Task GivesEmptyWhenNothingListens()
        {
            string url = $"http://127.0.0.1:{FreePort()}/";
            Assert.Equal("", await new HttpClientHelper(3, TimeSpan.Zero).GetAsyncWithRetry(url));
        }
    }
}
