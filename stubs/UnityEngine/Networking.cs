// Stand-in for UnityEngine.Networking (UnityWebRequestModule) and UnityEngine.Playables (DirectorModule): no network is
// ever reached; a web request fails at once with an error result.
using System;

namespace UnityEngine.Networking
{

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public string url { get; set; }
        public string method { get; set; } = "GET";
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;
        public UnityWebRequest() { }
        public UnityWebRequest(string url) { this.url = url; }
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) { return new UnityWebRequest(uri); }
        /// <summary>
        /// postData is dropped here; Unity's Post sends it as a form-encoded request body.
        /// </summary>
        public static UnityWebRequest Post(string uri, string postData) { return new UnityWebRequest(uri, "POST"); }
        public void Abort() { }
        public void Dispose() { }
    }

}

namespace UnityEngine.Playables
{
    public enum PlayState { Paused, Playing }
    public class PlayableDirector : Behaviour
    {
        public double time { get; set; }
        /// <summary>
        /// Always 0 here; Unity reports the length of the assigned playable asset.
        /// </summary>
        public double duration => 0;
        public PlayState state { get; private set; }
        public void Play() { state = PlayState.Playing; }
        public void Stop() { state = PlayState.Paused; time = 0; }
        public void Pause() { state = PlayState.Paused; }
    }
}
