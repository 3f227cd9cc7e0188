using System;
using MiroRo.Core;
using UnityEngine;

namespace MiroRo.Flow
{
    /// <summary>
    /// Voice input for the writing page.
    ///
    /// While the voice pane is in use and the app is focused, a rolling
    /// microphone ring keeps recording. Every frame the recorder works out
    /// one MicState, and takes are cut out of the ring.
    ///
    /// A take can only start once sound has been heard on the ring this
    /// session. A take that comes back all zeros is refused, not filed.
    /// </summary>
    public class VoiceRecorder : MonoBehaviour
    {
        WriterViewMode _owner;

        // ── portability ──────────────────────────────────────────────
        // Two capture paths, one interface. NativeRing is the Core Audio
        // bridge in MicCaptureInterop. UnityRing is the fallback for any
        // build where the native library isn't available. See StartRing.
        interface IRing
        {
            bool   Start(string deviceOrNull, int seconds, int wantHz);
            void   Stop();
            long   Position  { get; }          // absolute frames, must survive wraps
            int    Rate      { get; }
            int    Frames    { get; }
            bool   Alive     { get; }
            bool   Read(float[] dst, long fromAbs, int count);
            string[] Devices { get; }
            string Kind      { get; }          // "Unity Microphone" | "Core Audio" — for logs
        }

        IRing _ring;

        // Core Audio ring. Positions from MicCaptureInterop are already
        // absolute and non-wrapping, so Read maps straight through.
        class NativeRing : IRing
        {
            int  _rate;
            bool _live;
            public string Kind => "Core Audio";
            public string[] Devices => MicCaptureInterop.Devices();
            public int  Rate    => _rate;
            public int  Frames  => MicCaptureInterop.RingFrames;
            /// <summary>
            /// A device configuration change counts as not alive, so Update classifies the ring as
            /// Stalled and the restart logic re-opens it.
            /// </summary>
            public bool Alive => _live && MicCaptureInterop.IsRunning && !MicCaptureInterop.ConfigChanged;
            public long Position=> MicCaptureInterop.Position;
            public bool Start(string deviceOrNull, int seconds, int wantHz)
            {
                // The native start returns the actual rate, and 0 or less means it failed. wantHz
                // is not passed to it.
                _rate = MicCaptureInterop.Start(deviceOrNull ?? "", seconds);
                _live = _rate > 0;
                return _live;
            }
            public void Stop()
            {
                MicCaptureInterop.Stop();
                _live = false;
            }
            public bool Read(float[] dst, long fromAbs, int count) =>
                MicCaptureInterop.Read(dst, fromAbs, count) > 0;
        }

        // Unity Microphone ring. Unity's looping clip position rolls back
        // to 0 on every wrap, so wraps are counted to keep Position absolute.
        class UnityRing : IRing
        {
            AudioClip _clip;
            string    _dev;
            int       _lastPos;
            long      _wraps;
            public string Kind => "Unity Microphone";
            public string[] Devices => Microphone.devices;
            public int  Rate    => _clip != null ? _clip.frequency : 0;
            public int  Frames  => _clip != null ? _clip.samples : 0;
            public bool Alive => _clip != null && Microphone.IsRecording(_dev);
            public bool Start(string deviceOrNull, int seconds, int wantHz)
            {
                _dev = deviceOrNull;
                Microphone.GetDeviceCaps(_dev, out int minHz, out int maxHz);
                int hz = wantHz;
                // A caps pair of 0/0 means the device takes any rate. Otherwise a zero bound is
                // replaced by wantHz, so only the known bound clamps.
                if (minHz != 0 || maxHz != 0)
                    hz = Mathf.Clamp(wantHz, minHz > 0 ? minHz : wantHz, maxHz > 0 ? maxHz : wantHz);
                _clip = Microphone.Start(_dev, true, seconds, hz);
                _lastPos = 0;
                _wraps = 0;
                return _clip != null;
            }
            public void Stop()
            {
                if (_clip != null) Microphone.End(_dev);
                _clip = null;
            }
            public long Position
            {
                get
                {
                    if (_clip == null) return 0;
                    int pos = Microphone.GetPosition(_dev);
                    // A position lower than last time means the looping clip wrapped. This only
                    // holds if Position is read at least once per clip length (RING_SECONDS), or a
                    // whole wrap goes uncounted.
                    if (pos < _lastPos) _wraps++;
                    _lastPos = pos;
                    return _wraps * _clip.samples + pos;
                }
            }
            public bool Read(float[] dst, long fromAbs, int count)
            {
                if (_clip == null || count <= 0 || dst.Length < count) return false;
                int len = _clip.samples;
                if (count > len) return false;
                // Double modulo maps any absolute frame, even a negative one, into 0..len-1. For
                // example, with len 48000, fromAbs -10 gives offset 47990.
                int offset = (int)((fromAbs % len + len) % len);
                if (offset + count <= len)
                {
                    // GetData fills the whole array it is given, so a larger dst is filled through
                    // a temporary buffer of exactly count frames.
                    if (dst.Length == count) return _clip.GetData(dst, offset);
                    var tmp = new float[count];
                    if (!_clip.GetData(tmp, offset)) return false;
                    Array.Copy(tmp, dst, count);
                    return true;
                }
                // The read crosses the clip's end, so it is split: 'first' frames from offset to
                // the end, then the remainder from frame 0. For example, len 100, offset 90, count
                // 25 reads 10 then 15.
                int first = len - offset;
                var head = new float[first];
                var tail = new float[count - first];
                if (!_clip.GetData(head, offset) || !_clip.GetData(tail, 0)) return false;
                Array.Copy(head, 0, dst, 0, first);
                Array.Copy(tail, 0, dst, first, tail.Length);
                return true;
            }
        }

        // ── ring ─────────────────────────────────────────────────────
        // The ring keeps recording, so the tail of a take is already in
        // hand when the take ends.
        const int RING_SECONDS = 60;

        const int    REQUEST_HZ = 48000;  // ask high; the device may return less
        string       _deviceListSig = ""; // change detection, joined device names
        string       _ringDevice;
        bool         _ringLive;
        long         _lastAbs;            // write head in absolute frames
        float        _devicePollAt;
        float[]      _levelBuf, _probeBuf;
        float        _level;              // cached so the meter and the
        float        _probeAt;            // gesture can't disagree
        // Two clocks, because they answer two different questions. The
        // write head answers "is the stream still delivering data"; the
        // sound clock answers "has the microphone made any sound lately".
        float _headMovedAt;   // data still arriving (stall check)
        float _soundAt;       // the microphone made sound (silence check)

        const float DEVICE_POLL_S   = 2f;
        const float PROBE_EVERY_S   = 0.4f;
        const float STALL_AFTER_S   = 1.5f;
        const float SILENT_AFTER_S  = 2.5f;
        const int   PROBE_WINDOWS   = 16;
        const int   PROBE_SAMPLES   = 1024;

        // Set once any sound has been heard on the ring since it started.
        bool  _sawSound;

        // THE STATE. One value, computed once per frame in Update and read
        // by every caller.
        public enum MicState
        {
            Off,              // the voice pane isn't in use, or the app isn't focused
            NoDevice,         // the ring couldn't be opened
            NeedsPermission,  // permission not yet decided
            Blocked,          // permission denied or restricted
            Stalled,          // the stream stopped delivering data
            Silent,           // data flows, but no sound has arrived lately
            Live,
        }

        public MicState State => _state;
        MicState _state = MicState.Off;

        // The permission seen last frame, so a fresh grant can re-open the ring.
        MicPermissionInterop.Status _lastAuth;

        int    _stallRestarts;

        // How far the ring keeps writing past the end of a take before it
        // is cut.
        const float TAIL_SETTLE_S = 0.30f;
        const float TAKE_SETTLE_TIMEOUT_S = 1.5f; // stalled device — don't hang
        long  _takeStartAbs = -1;
        long  _pendingStart = -1, _pendingEnd = -1;
        float _pendingDeadline;

        public Action<float[]> OnTakeCaptured;
        public Action<string> OnTakeRefused;

        public string PickedDevice { get; private set; } = "";
        public int SampleRate { get; private set; } = REQUEST_HZ;

        // ── what the gesture needs to know ───────────────────────────
        public bool MicReady => _ringLive;       // the ring is recording
        public bool IsRecording => _takeStartAbs >= 0;
        public float TakeSeconds =>
            IsRecording && _ring != null && SampleRate > 0
                ? (float)(AbsPos() - _takeStartAbs) / SampleRate : 0;

        public string[] Devices =>
            _ring != null ? _ring.Devices
            : MicCaptureInterop.IsAvailable ? MicCaptureInterop.Devices()
            : Microphone.devices;

        /// Proven = something was heard since the ring started.
        public bool Proven => _ringLive && _sawSound;

        public static VoiceRecorder Attach(GameObject host, WriterViewMode owner)
        {
            var v = host.AddComponent<VoiceRecorder>();
            v._owner = owner;
            return v;
        }

        void Update()
        {
            // The ring runs only while the writing view's voice pane is in
            // use and the app is focused.
            bool shouldRun = _owner != null && _owner.IsActive && _owner.IsVoiceActor
                      && Application.isFocused;
            if (shouldRun && !_ringLive) StartRing();
            else if (!shouldRun && _ringLive) StopRing();

            if (!_ringLive) { SetState(shouldRun ? MicState.NoDevice : MicState.Off); return; }

            long abs = _ring.Position;
            if (abs != _lastAbs) { _lastAbs = abs; _headMovedAt = Time.unscaledTime; }

            // The pending take is cut once the head passes the tail point, or after the timeout,
            // so a frozen head cannot hold the take open forever.
            if (_pendingEnd >= 0 && (AbsPos() >= _pendingEnd || Time.unscaledTime > _pendingDeadline))
                FinalizePendingTake();

            // The meter stays on (it's the feedback), and the same probe
            // notices sound for the silence check and for Proven.
            if (Time.unscaledTime >= _probeAt)
            {
                _probeAt = Time.unscaledTime + PROBE_EVERY_S;
                _level = PeakAtHead();
                // PeakAtHead sees only the newest ~30ms. The sweep also catches sound elsewhere in
                // the ring, so Proven and the silence clock can be set by earlier audio.
                if (_level > 0f || SweepRingForSound())
                { _soundAt = Time.unscaledTime; _sawSound = true; }
            }

            var auth = MicPermissionInterop.Current;
            // A grant that arrives after an earlier observed status re-opens
            // the ring so it picks up the new permission.
            if (auth != _lastAuth)
            {
                // A grant only counts as fresh if a non-default status was seen before. The first
                // observation after startup never restarts the ring.
                bool granted = auth == MicPermissionInterop.Status.Authorized
                            && _lastAuth != default(MicPermissionInterop.Status);
                _lastAuth = auth;
                if (granted) { RestartRing(); return; }
            }

            // One classification, computed once, read everywhere.
            var probing = _ring.Alive && Time.unscaledTime - _headMovedAt <= STALL_AFTER_S;
            // Order matters: permission problems outrank Stalled, and Stalled outranks Silent, so
            // only the most basic cause is reported.
            var next = auth == MicPermissionInterop.Status.NotDetermined ? MicState.NeedsPermission
                     : auth == MicPermissionInterop.Status.Denied || auth == MicPermissionInterop.Status.Restricted ? MicState.Blocked
                     : !probing ? MicState.Stalled
                     : Time.unscaledTime - _soundAt > SILENT_AFTER_S ? MicState.Silent
                     : MicState.Live;
            SetState(next);

            // A stalled stream gets a couple of restarts before it is left
            // to the user.
            if      (_state == MicState.Live) _stallRestarts = 0;
            else if (_state == MicState.Stalled && _stallRestarts < 2)
            {
                _stallRestarts++;
                Debug.Log($"[VoiceMic] stream stalled — restart {_stallRestarts}/2 on '{_ringDevice ?? "(default)"}'");
                RestartRing();
                // The ring was just re-opened, so the rest of this frame's checks would run
                // against fresh, empty state.
                return;   // state settles next frame
            }

            // Safety limit on a take.
            if (IsRecording && TakeSeconds > MAX_TAKE_SECONDS)
                EndTake();

            // Device connect/disconnect — re-open so we get the new device's
            // defaults.
            if (Time.unscaledTime >= _devicePollAt)
            {
                _devicePollAt = Time.unscaledTime + DEVICE_POLL_S;
                var now = Devices;
                var sig = string.Join("|", now);
                if (sig != _deviceListSig)
                {
                    _deviceListSig = sig;
                    // A picked device that disappeared falls back to the default, which then
                    // restarts the ring.
                    if (!string.IsNullOrEmpty(PickedDevice) && Array.IndexOf(now, PickedDevice) < 0)
                        PickedDevice = "";
                    // A picked device that is still present is kept as is.
                    if (string.IsNullOrEmpty(PickedDevice)) RestartRing();
                }
            }
        }

        // Hard ceiling on a recording take.
        const float MAX_TAKE_SECONDS = 55f;
        const float MIN_TAKE_SECONDS = 0.2f;

        public bool NeedsAsk =>
            _state == MicState.NeedsPermission && MicPermissionInterop.CanRequest;

        /// The sentence for why this machine cannot take a voice take, or
        /// "" when there is no trouble.
        public string Trouble()
        {
            switch (_state)
            {
                case MicState.NoDevice:
                    return Devices.Length == 0 ? Loc.T("No microphone is connected.")
                        : Loc.T("That microphone wouldn't start. Try another one.");
                case MicState.NeedsPermission:
                    return Loc.T("MiriRo needs your permission to use the microphone.");
                case MicState.Blocked:
                    return Loc.T("Your Mac is blocking the microphone. Only you can turn it back on — this opens the right page.");
                case MicState.Stalled:
                    return Loc.T("The microphone stopped responding. Try picking it again.");
                case MicState.Silent:
                    return Loc.T("Nothing is reaching the microphone. Check that it isn't muted, or try another one.");
                default:
                    return "";
            }
        }
        public enum Fix { None, OpenSettings }

        public Fix TroubleFix()
        {
            if (_state == MicState.Blocked && MicPermissionInterop.IsAvailable) return Fix.OpenSettings;
            return Fix.None;
        }

        /// Asks for microphone permission — only while it's askable.
        public void AskForPermission() { if (MicPermissionInterop.CanRequest) MicPermissionInterop.Request(); }

        /// For "Blocked", which only the person can change.
        public void OpenPermissionSettings() => MicPermissionInterop.OpenSettings();

        public void SetDevice(string deviceOrEmpty)
        {
            PickedDevice = deviceOrEmpty ?? "";
            _stallRestarts = 0;
            if (_ringLive) RestartRing();
        }

        public bool BeginTake()
        {
            if (!_ringLive || IsRecording) return false;
            // No take may start until sound has been heard, so a ring that is still opening, or
            // muted, can't produce an empty take.
            if (!Proven) return false;
            _takeStartAbs = AbsPos();
            return true;
        }

        public void EndTake()
        {
            if (!IsRecording) return;
            var start = _takeStartAbs;
            // The take is cleared before any early return, so a short take or a missing ring still
            // leaves IsRecording false.
            _takeStartAbs = -1;
            if (_ring == null) return;

            // Too short to be a take.
            if (AbsPos() - start < (long)(MIN_TAKE_SECONDS * SampleRate))
                return;

            // Let the ring run a little past the release so the last word
            // is in, then cut it in FinalizePendingTake.
            _pendingStart = start;
            // For example, at 48000 Hz the tail adds 14400 frames past the release.
            _pendingEnd = AbsPos() + (long)(TAIL_SETTLE_S * SampleRate);
            _pendingDeadline = Time.unscaledTime + TAKE_SETTLE_TIMEOUT_S;
        }

        /// Called when the tail has been written, or the stalled device
        /// has had its chance to move the head.
        void FinalizePendingTake()
        {
            var start = _pendingStart;
            // On timeout the head may not have reached _pendingEnd, so the cut ends at the newest
            // written frame.
            var end = Math.Min(_pendingEnd, AbsPos());
            _pendingStart = _pendingEnd = -1;
            if (_ring == null || end <= start) return;

            // Never copy more than the ring holds; keep the newest frames.
            int frames = _ring.Frames;
            long n = end - start;
            // Older frames have already been overwritten in the ring. For example, a 70 s take in
            // a 60 s ring keeps only the last 60 s.
            if (n > frames) { start = end - frames; n = frames; }

            var clip = new float[n];
            // The Read result is ignored. A failed read leaves zeros, which the peak check below
            // refuses.
            _ring.Read(clip, start, (int)n);

            float peak = 0f;
            foreach (var s in clip) { float a = Mathf.Abs(s); if (a > peak) peak = a; }
            Debug.Log($"[VoiceMic] take captured: {clip.Length} samples " +
                $"({(float)clip.Length / SampleRate:0.00}s), peak {peak:0.0000}, " +
                $"device '{_ringDevice ?? "(default)"}' @ {SampleRate}Hz, state {_state}, " +
                $"permission {MicPermissionInterop.Current}, alive {_ring != null && _ring.Alive}, head {_lastAbs}" +
                (peak <= 0f ? " — SILENT: the microphone handed back nothing; NOT filed." : ""));

            // A take that came out all zeros is refused, and the ring is
            // re-opened.
            if (peak <= 0f)
            {
                OnTakeRefused?.Invoke(Loc.T("The microphone hadn't started yet — please go again."));
                RestartRing();
                return;
            }
            OnTakeCaptured?.Invoke(clip);
        }

        public void CancelTake()
        {
            _takeStartAbs = -1;
        }

        // Losing focus mid-take abandons the take.
        void OnApplicationFocus(bool focused)
        {
            if (!focused && IsRecording)
            {
                CancelTake();
                Debug.Log("[VoiceMic] take abandoned — the app lost focus mid-recording.");
            }
        }

        // ── level, for the meter ─────────────────────────────────────
        public float LiveLevel() => _ringLive ? _level : 0f;

        // Only the newest samples, not the whole ring — the meter should
        // react to NOW. Buffer is reused.
        float PeakAtHead()
        {
            if (_ring == null) return 0f;
            const int WIN = 1323;   // ~30ms at 44.1k
            int n = Mathf.Min(WIN, _ring.Frames);
            if (n <= 0) return 0f;
            if (_levelBuf == null || _levelBuf.Length != n) _levelBuf = new float[n];
            // The window ends at the cached head, so the meter and the probe both read the same
            // frames.
            long from = Math.Max(0, _lastAbs - n);
            if (!_ring.Read(_levelBuf, from, n)) return 0f;
            float p = 0;
            for (int i = 0; i < n; i++) { float a = Mathf.Abs(_levelBuf[i]); if (a > p) p = a; }
            return p;
        }

        // Is ANY sample in the ring non-zero? Checks PROBE_WINDOWS windows
        // spread evenly across the ring, so it stays cheap each probe.
        bool SweepRingForSound()
        {
            if (_ring == null) return false;
            if (_probeBuf == null) _probeBuf = new float[PROBE_SAMPLES];
            int H = _ring.Frames;
            int n = H / PROBE_WINDOWS;
            // Windows must be longer than a probe read so the reads don't overlap. A ring too
            // small for that is never swept.
            if (n <= PROBE_SAMPLES) return false;      // ring not big enough to matter yet
            // This covers the whole ring span behind the head, and clamps to 0 before the first
            // wrap.
            long from = Math.Max(0, _lastAbs - H);
            for (int i = 0; i < PROBE_WINDOWS; i++)
                if (_ring.Read(_probeBuf, from + (long)i * n, PROBE_SAMPLES))
                    for (int j = 0; j < PROBE_SAMPLES; j++)
                        if (_probeBuf[j] != 0f) return true;
            return false;
        }

        /// Absolute sample position, monotonic across ring wraps — the
        /// write head last read from the ring.
        long AbsPos() => _lastAbs;

        void SetState(MicState next)
        {
            if (next == _state) return;
            _state = next;
            if (next == MicState.Silent || next == MicState.Stalled || next == MicState.NoDevice)
                Debug.LogWarning($"[VoiceMic] {next} — device '{_ringDevice ?? "(default)"}' ({(_ring != null ? _ring.Kind : "no ring")}), " +
                                 $"devices [{string.Join(", ", Devices)}], alive {_ringLive && _ring != null && _ring.Alive}, " +
                                 $"head {_lastAbs}, ring {(_ring != null ? _ring.Frames : 0)} @ {SampleRate}Hz");
        }

        void StartRing()
        {
            // An empty picked device means the system default, which the ring APIs take as null.
            _ringDevice = string.IsNullOrEmpty(PickedDevice) ? null : PickedDevice;
            if (!Application.HasUserAuthorization(UserAuthorization.Microphone))
                Application.RequestUserAuthorization(UserAuthorization.Microphone);

            _ring = MicCaptureInterop.IsAvailable ? (IRing)new NativeRing() : new UnityRing();
            // With no devices the ring is never started, so Update reports NoDevice while the pane
            // is in use.
            if (_ring.Devices.Length == 0) { _ringLive = false; return; }

            _ringLive = _ring.Start(_ringDevice, RING_SECONDS, REQUEST_HZ);
            if (_ringLive) SampleRate = _ring.Rate;

            // Positions restart for the new ring, so any take or pending cut from the old ring is
            // discarded with it.
            _lastAbs = 0;
            _sawSound = false;
            _takeStartAbs = -1;
            _pendingStart = _pendingEnd = -1;
            _level = 0f;
            float now = Time.unscaledTime;
            // Both clocks start at now, so a fresh ring gets the full stall and silence grace
            // before it is classified.
            _headMovedAt = _soundAt = now;
            _probeAt = now + PROBE_EVERY_S;
            // The device signature is taken now, so the next poll doesn't see a change and restart
            // straight away.
            _deviceListSig = string.Join("|", _ring.Devices);
            _devicePollAt = now + DEVICE_POLL_S;
            Debug.Log("[VoiceMic] ring started on '" + (_ringDevice ?? "(default)") + "' via " + _ring.Kind +
                      " — devices [" + string.Join(", ", _ring.Devices) + "], " +
                      (_ringLive ? $"{_ring.Frames} frames @ {_ring.Rate}Hz" : "DID NOT OPEN"));
        }

        void StopRing()
        {
            // Stop is only called on a ring that actually opened. _ring itself is kept so Devices
            // still reads through it.
            if (_ringLive) _ring?.Stop();
            _ringLive = false;
            _takeStartAbs = -1;
            _pendingStart = _pendingEnd = -1;
            _level = 0f;
        }

        void RestartRing()
        {
            StopRing();
            StartRing();
        }

        void OnDisable()
        {
            StopRing();
        }
    }
}
