// Stand-in for the Unity engine's web requests: WWW, WWWForm and UnityWebRequest do real HTTP through
// HttpClient, and WWW reads file:/// URLs from disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class AsyncOperation
    {
        readonly Task m_task;

        internal AsyncOperation(Task task)
        {
            m_task = task;
        }

        public bool isDone
        {
            get { return m_task.IsCompleted; }
        }
    }

    public class WWWForm
    {
        readonly List<string> m_fields = new List<string>();

        // Encoded as it is added; a null value throws.
        public void AddField(string fieldName, string value)
        {
            m_fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value));
        }

        public void AddField(string fieldName, int i)
        {
            AddField(fieldName, i.ToString());
        }

        internal HttpContent ToContent()
        {
            return new StringContent(string.Join("&", m_fields), Encoding.UTF8, "application/x-www-form-urlencoded");
        }
    }

    public class WWW : CustomYieldInstruction, IDisposable
    {
        internal static readonly HttpClient s_client = new HttpClient(new HttpClientHandler { UseProxy = false });

        readonly Task<byte[]> m_task;

        public WWW(string url)
        {
            const string file = "file:///";
            m_task = url.StartsWith(file) ? File.ReadAllBytesAsync(url.Substring(file.Length)) : s_client.GetByteArrayAsync(url);
        }

        public override bool keepWaiting
        {
            get { return !m_task.IsCompleted; }
        }

        // Set when the request failed or its status was not 2xx.
        public string error
        {
            get { return m_task.IsFaulted ? m_task.Exception.InnerException.Message : null; }
        }

        public Texture2D texture
        {
            get { return Texture2D.Decode(m_task.Result); }
        }

        public void Dispose()
        {
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public string text { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        HttpRequestMessage m_request;

        public bool chunkedTransfer { get; set; }
        public string error { get; private set; }
        public DownloadHandler downloadHandler { get; } = new DownloadHandler();

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = new UnityWebRequest();
            request.m_request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = formData.ToContent() };
            return request;
        }

        public AsyncOperation Send()
        {
            m_request.Headers.TransferEncodingChunked = chunkedTransfer;
            return new AsyncOperation(SendAsync());
        }

        // error is set when the request fails or its status is not 2xx.
        async Task SendAsync()
        {
            try
            {
                using (HttpResponseMessage response = await WWW.s_client.SendAsync(m_request))
                {
                    downloadHandler.text = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        error = "HTTP " + (int)response.StatusCode;
                    }
                }
            }
            catch (Exception e)
            {
                error = e.Message;
            }
        }

        public void Dispose()
        {
            m_request.Dispose();
        }
    }
}
