// Stand-in for Unity's audio and clip loading (AudioClip, AudioSource, AudioMixerGroup,
// UnityWebRequest for audio clips): nothing is heard. A source's time advances with the frames
// while it plays, and clips load from Ogg Vorbis files through NVorbis for their length.
using System;
using System.Collections.Generic;
using NVorbis;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        public float length { get; internal set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = lengthSamples / (float)frequency };
    }

    public class AudioSource : Behaviour
    {
        private AudioClip clip_;
        private float time_;

        /// <summary>What PlayOneShot started, as "clip (volume)", in order.</summary>
        public readonly List<string> disparos = new List<string>();

        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        public AudioClip clip { get => clip_; set { clip_ = value; time_ = 0f; } }
        public float time { get => time_; set { if (clip_ != null) time_ = Mathf.Clamp(value, 0f, clip_.length); } }

        public void Play() { if (clip_ != null) isPlaying = true; }
        public void Stop() { isPlaying = false; time_ = 0f; }
        /// <summary>
        /// Nothing is heard: the shot is only recorded in disparos, while Unity plays the clip over
        /// the source's output.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale) { if (c != null) disparos.Add($"{c.name} ({volumeScale:0.##})"); }

        /// <summary>Plays on for dt seconds: a clip that ends loops or stops.</summary>
        internal void Avanzar(float dt)
        {
            if (!isPlaying || clip_ == null) return;
            time_ += dt;
            if (time_ < clip_.length) return;
            if (loop && clip_.length > 0f) time_ %= clip_.length;
            else Stop();
        }
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        internal AudioClip clip;
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>Only file URIs are read here.</summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; }
        public DownloadHandler downloadHandler { get; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        internal UnityWebRequest(string url, DownloadHandler handler) { this.url = url; downloadHandler = handler; }

        /// <summary>
        /// The file is read and decoded at once, and the operation is done before this returns,
        /// while Unity's request runs over later frames. Every file is decoded as Ogg Vorbis here.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            try
            {
                string ruta = new Uri(url).LocalPath;
                if (!System.IO.File.Exists(ruta)) { result = Result.ConnectionError; error = "Cannot connect to destination host"; }
                else if (downloadHandler is DownloadHandlerAudioClip h)
                {
                    using var lector = new VorbisReader(ruta);
                    h.clip = new AudioClip { name = System.IO.Path.GetFileNameWithoutExtension(ruta), length = (float)lector.TotalTime.TotalSeconds };
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                result = Result.DataProcessingError;
                error = "Error decoding audio: " + e.Message;
            }
            op.isDone = true;
            return op;
        }

        public void Dispose() { }
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>
        /// The audio type is ignored here, while Unity decodes the file by it.
        /// </summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, new DownloadHandlerAudioClip());
    }
}
