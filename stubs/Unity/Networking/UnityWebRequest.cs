// Stand-in for the Unity engine's UnityEngine.Networking: UnityWebRequest does the real request (HttpClient, or the file itself for file:// URLs)
// and completes its operation on the main thread; the download handlers keep the bytes, write a file, or decode WAV audio. Textures decode nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbPOST = "POST";

        static readonly HttpClient s_client = new HttpClient();

        readonly Dictionary<string, string> _requestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        CancellationTokenSource _cancel;
        UnityWebRequestAsyncOperation _operation;

        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url; this.method = method; this.downloadHandler = downloadHandler; this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public Uri uri { get => new Uri(url); set => url = value.AbsoluteUri; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }

        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

        /// <summary>A form post: the string is sent as application/x-www-form-urlencoded.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            var upload = new UploadHandlerRaw(Encoding.UTF8.GetBytes(postData ?? "")) { contentType = "application/x-www-form-urlencoded" };
            return new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), upload);
        }

        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        public void SetRequestHeader(string name, string value) => _requestHeaders[name] = value;
        public string GetResponseHeader(string name) => _responseHeaders.TryGetValue(name, out string v) ? v : null;
        public Dictionary<string, string> GetResponseHeaders() => new Dictionary<string, string>(_responseHeaders);

        /// <summary>Starts the request; the operation completes on the main thread once the reply (or the file) has been read.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null) throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            _operation = new UnityWebRequestAsyncOperation { webRequest = this };
            _cancel = new CancellationTokenSource();
            if (timeout > 0) _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            SynchronizationContext context = SynchronizationContext.Current;
            Task.Run(() => RunAsync(_cancel.Token)).ContinueWith(t =>
            {
                // A timeout cancels the same token as Abort, so it ends with the same "Request
                // aborted" error; Unity reports a timeout with its own error text.
                if (t.IsFaulted || t.IsCanceled) Fail(Result.ConnectionError, t.IsCanceled ? "Request aborted" : t.Exception.GetBaseException().Message);
                // When the thread that called SendWebRequest has no SynchronizationContext, the
                // operation completes on a thread-pool thread, while Unity always completes it on
                // the main thread.
                if (context != null) context.Post(_ => _operation.Complete(), null);
                else _operation.Complete();
            });
            return _operation;
        }

        void Fail(Result r, string message)
        {
            result = r;
            error = message;
        }

        async Task RunAsync(CancellationToken token)
        {
            Uri target;
            if (!Uri.TryCreate(url, UriKind.Absolute, out target))
            {
                Fail(Result.ConnectionError, "Cannot resolve destination host");
                return;
            }
            if (target.IsFile)
            {
                string path = target.LocalPath;
                if (!File.Exists(path))
                {
                    Fail(Result.ConnectionError, "Cannot connect to destination host");
                    return;
                }
                byte[] bytes = await File.ReadAllBytesAsync(path, token);
                responseCode = 0;
                Receive(bytes);
                return;
            }

            using (var request = new HttpRequestMessage(new HttpMethod(method), target))
            {
                if (uploadHandler != null && uploadHandler.data != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType))
                        request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var h in _requestHeaders)
                {
                    if (!request.Headers.TryAddWithoutValidation(h.Key, h.Value) && request.Content != null)
                    {
                        request.Content.Headers.Remove(h.Key);
                        request.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                using (HttpResponseMessage response = await s_client.SendAsync(request, token))
                {
                    responseCode = (long)response.StatusCode;
                    foreach (var h in response.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                    foreach (var h in response.Content.Headers) _responseHeaders[h.Key] = string.Join(", ", h.Value);
                    byte[] bytes = await response.Content.ReadAsByteArrayAsync(token);
                    Receive(bytes);
                    if (responseCode >= 400) Fail(Result.ProtocolError, "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase);
                }
            }
        }

        void Receive(byte[] bytes)
        {
            result = Result.Success;
            if (downloadHandler == null) return;
            string problem = downloadHandler.Receive(bytes);
            if (problem != null) Fail(Result.DataProcessingError, problem);
        }

        public void Abort()
        {
            if (isDone) return;
            _cancel?.Cancel();
        }

        public void Dispose()
        {
            _cancel?.Cancel();
            downloadHandler?.Dispose();
            uploadHandler?.Dispose();
        }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] _data;

        public byte[] data => _data;
        public string text => _data == null ? null : Encoding.UTF8.GetString(_data);
        public bool isDone { get; private set; }
        public string error { get; protected set; }

        /// <summary>Takes the received bytes; returns an error text when they cannot be used.</summary>
        internal virtual string Receive(byte[] bytes)
        {
            _data = bytes;
            isDone = true;
            return null;
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public static string GetContent(UnityWebRequest www) => www.downloadHandler?.text;
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string _path;

        public DownloadHandlerFile(string path) { _path = path; }
        internal override string Receive(byte[] bytes)
        {
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllBytes(_path, bytes);
            return base.Receive(bytes);
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool _readable;
        Texture2D _texture;

        public DownloadHandlerTexture() : this(true) { }
        /// <summary>
        /// The readable flag is stored but has no effect on the texture here; in Unity a texture
        /// downloaded with readable false cannot have its pixels read from script.
        /// </summary>
        public DownloadHandlerTexture(bool readable) { _readable = readable; }

        /// <summary>A texture for the image; the stand-in decodes no image, so it is a blank 2x2 texture.</summary>
        public Texture2D texture
        {
            get
            {
                if (_texture == null && data != null)
                {
                    _texture = new Texture2D(2, 2);
                    _texture.LoadImage(data);
                }
                return _texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerTexture)?.texture;
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType _type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { _type = audioType; }
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType) { _type = audioType; }

        public AudioClip audioClip { get; private set; }

        internal override string Receive(byte[] bytes)
        {
            base.Receive(bytes);
            // Only WAV data gives a clip here, and any other AudioType ends in a
            // DataProcessingError; Unity also decodes compressed formats such as OGG and MP3.
            audioClip = _type == AudioType.WAV ? WavReader.Read(bytes) : null;
            return audioClip == null ? "Unable to decode the audio data" : null;
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    /// <summary>Reads a RIFF WAVE file of 8/16/24/32-bit integer or 32-bit float samples.</summary>
    static class WavReader
    {
        internal static AudioClip Read(byte[] b)
        {
            if (b == null || b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int body = pos + 8;
                if (size < 0 || body + size > b.Length) size = b.Length - body;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                }
                else if (id == "data" && channels > 0 && bits > 0)
                {
                    int bytesPerSample = bits / 8;
                    int count = size / bytesPerSample;
                    var samples = new float[count];
                    for (int i = 0; i < count; i++)
                    {
                        int o = body + i * bytesPerSample;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] | (b[o + 1] << 8) | ((sbyte)b[o + 2] << 16))) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    }
                    int frames = count / channels;
                    if (frames == 0) return null;
                    AudioClip clip = AudioClip.Create("", frames, channels, rate, false);
                    clip.SetData(samples, 0);
                    return clip;
                }
                pos = body + size + (size & 1);
            }
            return null;
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAudioClip(uri, audioType), null);
    }
}
