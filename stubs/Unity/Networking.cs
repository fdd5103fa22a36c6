// Stands in for the Unity engine's UnityWebRequest (UnityEngine.Networking).
// A plain stand-in: the request is really sent, through one shared HttpClient on a background task.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
        /// <summary>
        /// The bytes are always decoded as UTF-8 here, unlike Unity, which reads the charset from
        /// the response's Content-Type and uses UTF-8 only when there is none.
        /// </summary>
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient _http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string _url;
        private readonly string _method;
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>();

        public UnityWebRequest(string url, string method)
        {
            _url = url;
            _method = method;
        }

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        /// <summary>Seconds; 0 waits without limit.</summary>
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }

        public void SetRequestHeader(string name, string value)
        {
            _headers[name] = value;
        }

        /// <summary>Yield it in a coroutine to wait for the response.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                using (var cancel = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource())
                {
                    try
                    {
                        var request = new HttpRequestMessage(new HttpMethod(_method), _url);
                        if (uploadHandler?.data != null) request.Content = new ByteArrayContent(uploadHandler.data);
                        foreach (var header in _headers)
                        {
                            if (request.Content != null && header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                            {
                                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                            }
                            else
                            {
                                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                            }
                        }
                        using (var response = await _http.SendAsync(request, cancel.Token))
                        {
                            responseCode = (long)response.StatusCode;
                            var body = await response.Content.ReadAsByteArrayAsync(cancel.Token);
                            if (downloadHandler != null) downloadHandler.data = body;
                            if (response.IsSuccessStatusCode)
                            {
                                result = Result.Success;
                            }
                            else
                            {
                                result = Result.ProtocolError;
                                error = $"HTTP/1.1 {responseCode} {response.ReasonPhrase}";
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        result = Result.ConnectionError;
                        error = "Request timeout";
                    }
                    catch (Exception e)
                    {
                        result = Result.ConnectionError;
                        error = e.Message;
                    }
                }
                operation.isDone = true;
            });
            return operation;
        }

        /// <summary>
        /// This does nothing here, unlike Unity, whose Dispose frees the request's native resources
        /// and, by default, disposes its upload and download handlers too.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
