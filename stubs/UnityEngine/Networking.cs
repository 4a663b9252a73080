// Stand-in for UnityEngine.Networking (UnityWebRequestModule) and UnityEngine.Playables (DirectorModule): no network is
// ever reached; a web request fails at once with an error result.
using System;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        public string text => "";
        public byte[] data => new byte[0];
        public bool isDone => true;
        public void Dispose() { }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode => 0;
        public bool isDone => result != Result.InProgress;
        public bool isNetworkError => result == Result.ConnectionError;
        public bool isHttpError => result == Result.ProtocolError;
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandler();
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri); }
        public static UnityWebRequest Post(string uri, string postData) { return new UnityWebRequest(uri, "POST"); }
        public void SetRequestHeader(string name, string value) { }
        public UnityWebRequestAsyncOperation SendWebRequest() { result = Result.ConnectionError; error = "Cannot resolve destination host"; return new UnityWebRequestAsyncOperation { webRequest = this }; }
        public void Abort() { }
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { public UnityWebRequest webRequest { get; internal set; } }
}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
    public class PlayableDirector : Behaviour
    {
        public double time { get; set; }
        public double duration => 0;
        public PlayState state { get; private set; }
        public void Play() { state = PlayState.Playing; }
        public void Stop() { state = PlayState.Paused; time = 0; }
        public void Pause() { state = PlayState.Paused; }
    }
}
