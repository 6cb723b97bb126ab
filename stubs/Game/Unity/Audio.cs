// Stand-in for UnityEngine's audio: clips keep the samples made for them, and a source that
// plays prints what a player would hear.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using GameStandIn;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        internal float[] Data;
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        /// <summary>
        /// The stream argument is ignored; every clip keeps its samples.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, frequency = frequency, Data = new float[lengthSamples * channels] };

        public bool SetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            System.Array.Copy(data.Items, 0, Data, offsetSamples, System.Math.Min(data.Length, Data.Length - offsetSamples));
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        private float _startedAt = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying => clip != null && (loop || Time.time < _startedAt + clip.length / System.Math.Max(0.01f, System.Math.Abs(pitch)));

        /// <summary>
        /// Unlike Unity, which sends the clip to the audio output, this only records the start time
        /// and prints a line naming the clip.
        /// </summary>
        public void Play()
        {
            _startedAt = Time.time;
            if (clip != null) Out.Line($"[sound] {Name(clip)} at {transform.position}{(loop ? ", looping" : "")}, volume {volume:0.00}");
        }

        public void PlayOneShot(AudioClip c, float volumeScale)
        {
            if (c != null) Out.Line($"[sound] {Name(c)}, volume {volumeScale:0.00}");
        }

        private static string Name(AudioClip c) => c.name.StartsWith("EOTW_") ? c.name.Substring(5) : c.name;
    }
}
