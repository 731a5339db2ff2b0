/*
 * Posts the account and password as JSON to the web app's chat-url endpoint and returns the
 * response body as text, throwing HttpRequestException on a non-success status; one static
 * HttpClient serves every instance.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace ChatUrlClient
{
    public class WebAppClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly string _baseAddress;
        private readonly string _account;
        private readonly string _pwd;

        public WebAppClient(string baseAddress, string account, string pwd)
        {
            // Dropping trailing slashes keeps the joined URL single-slashed, so "base/" becomes
            // "base/api/chat-url".
            _baseAddress = baseAddress.TrimEnd('/');
            _account = account;
            _pwd = pwd;
        }

        public async Task<string> CreateChatUrlAsync()
        {
            using var response = await Http.PostAsJsonAsync(_baseAddress + "/api/chat-url", new { account = _account, password = _pwd });
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsStringAsync();
        }
    }
}
