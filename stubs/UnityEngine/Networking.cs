// Stands in for Unity's UnityWebRequest: sends the real HTTP request with .NET's HttpClient.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Security;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandlerRaw
    {
        internal readonly byte[] data;
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    /// <summary>
    /// Holds nothing in this stub, whereas Unity's DownloadHandlerBuffer keeps the response body
    /// for its data and text properties.
    /// </summary>
    public class DownloadHandlerBuffer { }

    public class CertificateHandler
    {
        /// <summary>Decides whether the server's certificate is accepted; Unity's default refuses.</summary>
        protected internal virtual bool ValidateCertificate(byte[] certificateData) => false;
    }

    public class UnityWebRequestAsyncOperation : YieldInstruction
    {
        readonly Task task;
        internal UnityWebRequestAsyncOperation(Task task) => this.task = task;
        internal override bool ready => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();
        HttpClient client;
        public UploadHandlerRaw uploadHandler;
        public DownloadHandlerBuffer downloadHandler;
        public CertificateHandler certificateHandler;
        public int timeout;
        public Result result { get; private set; }
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>
        /// A second call here just builds a new client and sends again; Unity throws when the same
        /// request is sent more than once.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, certificate, _, errors) =>
                    certificateHandler?.ValidateCertificate(certificate.GetRawCertData()) ?? errors == SslPolicyErrors.None
            };
            client = new HttpClient(handler) { Timeout = timeout > 0 ? TimeSpan.FromSeconds(timeout) : Timeout.InfiniteTimeSpan };
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler != null) message.Content = new ByteArrayContent(uploadHandler.data);
            foreach (var header in headers)
            {
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            return new UnityWebRequestAsyncOperation(Send(message));
        }

        async Task Send(HttpRequestMessage message)
        {
            try
            {
                using var response = await client.SendAsync(message);
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                error = response.IsSuccessStatusCode ? null : $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
            }
            catch (TaskCanceledException)
            {
                result = Result.ConnectionError;
                error = "Request timeout";
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e.GetBaseException().Message;
            }
        }

        public void Dispose() => client?.Dispose();
    }
}
