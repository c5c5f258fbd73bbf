// Stand-in for the Unity engine's UI (UnityEngine.UI, TextMeshPro's TMPro) and its web requests
// (UnityEngine.Networking). UI parts are data holders; a web request on a file URI reads the file, and audio
// is accepted only where the file is an MP3.
using System;
using System.IO;

namespace UnityEngine
{
    /// <summary>
    /// UI components keep the values the plugin sets and draw nothing, while a request from
    /// GetAudioClip reads its local file in SendWebRequest, checks for an ID3 tag or an MPEG frame
    /// sync, and leaves a clip for DownloadHandlerAudioClip.GetContent only on success.
    /// </summary>
    public sealed class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public sealed class RectTransform
    {
        public Vector2 anchorMin, anchorMax, sizeDelta, anchoredPosition;
    }

    public class AsyncOperation
    {
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Component
    {
    }

    public sealed class Image : Component
    {
        public enum Type { Simple, Filled }
        public enum FillMethod { Radial360 }
        public enum Origin360 { Top }

        public Sprite sprite;
        public Color color = Color.white;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public bool fillClockwise;
        public float fillAmount = 1;
        public RectTransform rectTransform { get; } = new();
    }
}

namespace TMPro
{
    public enum FontStyles { Normal, Bold }

    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
        public UnityEngine.Color color = UnityEngine.Color.white;
        public FontStyles fontStyle;
        public UnityEngine.Color32 outlineColor;
        public float outlineWidth;
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        internal string url;
        internal AudioClip clip;
        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>Reads the file at once, so the request is done by the time the yield returns.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                byte[] data = File.ReadAllBytes(new Uri(url).LocalPath);
                bool mp3 = data.Length > 3 && ((data[0] == 'I' && data[1] == 'D' && data[2] == '3') || (data[0] == 0xFF && (data[1] & 0xE0) == 0xE0));
                if (!mp3)
                {
                    result = Result.DataProcessingError;
                    error = "Unsupported audio data";
                }
                else
                {
                    clip = new AudioClip { name = Path.GetFileNameWithoutExtension(url) };
                    result = Result.Success;
                }
            }
            catch (Exception ex)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }
            return new UnityWebRequestAsyncOperation();
        }

        public void Dispose()
        {
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { url = uri };
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www) => www.clip;
    }
}
