// Stand-in for the Unity engine: UnityWebRequest for local files (file:// URIs and plain paths).
using System;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>Reads a local file into its download handler.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError
        }

        readonly string uri;

        internal UnityWebRequest(string uri, DownloadHandler downloadHandler)
        {
            this.uri = uri;
            this.downloadHandler = downloadHandler;
        }

        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; }

        /// <summary>
        /// Reads the whole file now: the operation is already done, so a coroutine that yields
        /// it goes on next frame. A file that can't be read ends in ConnectionError.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                string path = Uri.TryCreate(uri, UriKind.Absolute, out Uri u) && u.IsFile ? u.LocalPath : uri;
                downloadHandler.data = File.ReadAllBytes(path);
                result = Result.Success;
            }
            catch (Exception)
            {
                result = Result.ConnectionError;
            }
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        public void Dispose()
        {
            downloadHandler.data = null;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri, new DownloadHandlerAudioClip(Path.GetFileNameWithoutExtension(uri), audioType));
        }
    }
}
