/*
 * Checks a JSON document at a URL for a newer version and downloads the file it links to.
 * StartUpdateAsync calls IsUpdateAvailableAsync to fetch and parse the JSON. It then passes the
 * link to FileDonwloader.DownloadFileAsync and returns the saved path or the fixed no-update text.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OpenWebCaller;

namespace OpenApplicationUpdater
{
    public class ApplicationUpdater
    {
        /// <summary>
        /// Returns true only when the remote version is strictly greater. An equal or older remote
        /// version gives false but still returns the link.
        /// </summary>
        static async Task<(bool isUpdateAvailable, string downloadLinkUrl)> IsUpdateAvailableAsync(string Url, string currentVersion, string JsonVersionPropertyName, string JsonDownloadLinkPropertyName)
        {
            if (!Url.StartsWith("https://") && !Url.StartsWith("http://"))
                throw new Exception("Only Support Http, Https protocols");
            OpenWebCaller.HttpRespondResult Json = await WebCaller.GetAsync(Url);
            if (!Json.IsSuccess)
                throw new Exception(Json.StatusCode);

            try
            {
                JObject CSharpObject = Newtonsoft.Json.JsonConvert.DeserializeObject<JObject>(Json.Content);
                // Version compares numeric components, so a current 1.2.0 against a remote 1.10.0
                // gives 2 < 10 and reports an update.
                Version NewVersion = new Version(CSharpObject.GetValue(JsonVersionPropertyName).ToString());
                Version CurrentVersion = new Version(currentVersion);
                return (CurrentVersion.CompareTo(NewVersion) < 0, CSharpObject.GetValue(JsonDownloadLinkPropertyName).ToString());
            }
            catch (NullReferenceException)
            {
                // GetValue yields null for a missing property, so the ToString call throws and
                // lands here.
                throw new Exception("Can't find a Json Property match what is provided!");
            }
        }
        public static async Task<string> StartUpdateAsync(string Url, string currentVersion, string JsonVersionPropertyName, string JsonDownloadLinkPropertyName, string DownloadPath, Action<float> Progress, CancellationToken token)
        {
            var (isUpdateAvailable, downloadLinkUrl) = await IsUpdateAvailableAsync(Url, currentVersion, JsonVersionPropertyName, JsonDownloadLinkPropertyName);
            if (isUpdateAvailable)
                return (await FileDonwloader.DownloadFileAsync(downloadLinkUrl, DownloadPath, token, Progress)).FullPath;
            return "No Update Is Found";
        }
    }
}
