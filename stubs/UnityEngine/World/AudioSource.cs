// Stand-in for Unity's AudioSource: plays a clip silently, keeping Unity's play state and position by the clock. Part of the engine stand-in (see README).

namespace UnityEngine
{
    /// <summary>
    /// Nothing is heard. Play starts the position at 0 and it advances with
    /// Time.realtimeSinceStartup (virtual in tests with a fixed step), so isPlaying turns false
    /// at the clip's end unless it loops, as with Unity's audio clock.
    /// </summary>
    public sealed class AudioSource : Behaviour
    {
        private AudioClip _clip;
        private float _volume = 1f;
        private bool _playing;
        private double _startedAt;

        public AudioClip clip
        {
            get => _clip;
            set
            {
                // Unity stops a source whose clip is swapped.
                if (value != _clip) _playing = false;
                _clip = value;
            }
        }

        public float volume
        {
            get => _volume;
            set => _volume = Mathf.Clamp01(value);
        }

        public bool loop { get; set; }

        /// <summary>Play when the source becomes enabled (Unity's default is true).</summary>
        public bool playOnAwake { get; set; } = true;

        public bool isPlaying => _playing && isActiveAndEnabled && _clip != null && (loop || Elapsed < _clip.length);

        /// <summary>Seconds into the clip; 0 when not playing.</summary>
        public float time
        {
            get
            {
                if (!isPlaying || _clip.length <= 0f) return 0f;
                return loop ? (float)(Elapsed % _clip.length) : (float)Elapsed;
            }
        }

        private double Elapsed => Time.realtimeSinceStartupAsDouble - _startedAt;

        public void Play()
        {
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("[AudioSource] cannot play a disabled audio source");
                return;
            }
            _playing = true;
            _startedAt = Time.realtimeSinceStartupAsDouble;
        }

        public void Stop() => _playing = false;

        private void OnEnable()
        {
            if (playOnAwake && _clip != null) Play();
        }

        // Unity stops a source that is disabled or whose object goes inactive.
        private void OnDisable() => _playing = false;
    }
}
