// Stand-in for the OpenWebCaller library, which no package registry serves: a plain HTTP GET with HttpClient.
using System.Net.Http;
using System.Threading.Tasks;

namespace OpenWebCaller
{
    internal class HttpRespondResult
    {
        internal string Content { get; set; }
        internal string StatusCode { get; set; }
        internal bool IsSuccess { get; set; }
    }

    internal static class WebCaller
    {
        internal static async Task<HttpRespondResult> GetAsync(string Url)
        {
            using (HttpClient client = new HttpClient())
            {
                using (HttpResponseMessage respond = await client.GetAsync(Url))
                {
                    return new HttpRespondResult {Content = await respond.Content.ReadAsStringAsync(), StatusCode = respond.StatusCode.ToString(), IsSuccess = respond.IsSuccessStatusCode};
                }
            }
        }
    }
}
