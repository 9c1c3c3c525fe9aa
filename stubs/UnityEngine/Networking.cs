// A stand-in for the Unity engine: web requests, over http or from file URLs.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text;
    }

    public class UnityWebRequest
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError
        }

        static HttpClient client = new HttpClient();

        public Result result { get; private set; }
        public DownloadHandler downloadHandler = new DownloadHandler();
        string url;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        public AsyncOperation SendWebRequest()
        {
            AsyncOperation operation = new AsyncOperation();
            Task.Run(async () =>
            {
                try
                {
                    Uri uri = new Uri(url);
                    // Any non-file URL goes through HttpClient, with its default 100-second
                    // timeout, unlike UnityWebRequest, whose default timeout of 0 means none.
                    HttpResponseMessage response = uri.IsFile ? null : await client.GetAsync(uri);
                    downloadHandler.text = uri.IsFile ? File.ReadAllText(uri.LocalPath) : await response.Content.ReadAsStringAsync();
                    result = response == null || response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                }
                catch (Exception)
                {
                    result = Result.ConnectionError;
                }
                finally
                {
                    operation.isDone = true;
                }
            });
            return operation;
        }
    }
}
