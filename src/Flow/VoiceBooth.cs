/*
 * Builds and runs a recording panel on a canvas. Build makes the line and status labels, a level
 * meter and a VoiceRecorder on the same GameObject, and wires the recorder's captured and refused
 * callbacks back into this component. BeginRecord and EndRecord bracket a take; the recorder then
 * hands the samples to OnTakeCaptured, which passes them to FileTake. FileTake resolves the line's
 * dialogue record, folder and tokened name, runs VoiceProduction on a copy, moves any earlier
 * recording aside and writes the WAV. Messages from Say share the status label with the recording
 * timer, microphone trouble and the hint, and Update redraws the meter and the status every frame.
 */
using System;
using System.IO;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.Flow
{
    /// <summary>
    /// The voice actor's recording booth, beside the reading page (VoiceTheater). It names the
    /// line in the booth, shows the microphone's level and trouble, records a take while Space is
    /// held (VoiceRecorder), cleans it (VoiceProduction) and files it as a WAV in the project's
    /// voiceover folder under the line's tokened name, where VoiceFileResolver finds it.
    /// </summary>
    public class VoiceBooth : MonoBehaviour
    {
        /// <summary>
        /// The panel's centre offset and size, in the canvas's units, measured from the canvas
        /// centre.
        /// </summary>
        private const float BOOTH_CX = 430f, BOOTH_W = 640f, BOOTH_H = 420f;
        /// <summary>The longest and shortest take a harness may inject, as the recorder allows.</summary>
        private const float MIN_TAKE_S = 0.2f, MAX_TAKE_S = 55f;
        /// <summary>How long a message (saved, refused) stays before the booth goes back to its hint.</summary>
        private const float MESSAGE_S = 4f;
        /// <summary>Beside the recordings: where a take that was replaced is kept.</summary>
        private const string EARLIER_TAKES = "earlier takes";

        /// <summary>
        /// Set once by Build; the VoiceTheater read through it supplies the booth line's id, its
        /// speaker and its place.
        /// </summary>
        private WriterViewMode _owner;
        private VoiceRecorder _recorder;
        private TextMeshProUGUI _lineLabel, _statusLabel;
        private RectTransform _meterFill;
        /// <summary>
        /// A message is shown only while unscaled time is below _messageUntil.
        /// </summary>
        private string _message;
        private float _messageUntil;

        public bool IsRecording => _recorder != null && _recorder.IsRecording;

        /// <summary>Where the last take was filed (null until one is).</summary>
        public string LastTakePath { get; private set; }

        /// <summary>
        /// Creates the panel under the canvas, then the labels and meter as its children. The
        /// recorder is attached last, on the panel's own GameObject, and Refresh fills the labels
        /// before the booth is returned.
        /// </summary>
        public static VoiceBooth Build(Transform canvas, WriterViewMode owner)
        {
            var go = new GameObject("VoiceBooth");
            go.transform.SetParent(canvas, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = new Vector2(BOOTH_CX, 0f);
            rt.sizeDelta = new Vector2(BOOTH_W, BOOTH_H);
            var bg = go.AddComponent<Image>();
            bg.color = Palette.WithAlpha(Palette.OffBlack, 0.85f);
            bg.raycastTarget = true;

            VoiceBooth b = go.AddComponent<VoiceBooth>();
            b._owner = owner;
            b._lineLabel = b.Label(rt, "Line", new Vector2(0f, 0.45f), new Vector2(1f, 1f), 30f, TextAlignmentOptions.Top);
            b._statusLabel = b.Label(rt, "Status", new Vector2(0f, 0.12f), new Vector2(1f, 0.42f), 24f, TextAlignmentOptions.Center);

            var meter = new GameObject("Meter");
            meter.transform.SetParent(rt, false);
            var mrt = meter.AddComponent<RectTransform>();
            mrt.anchorMin = new Vector2(0.1f, 0.05f);
            mrt.anchorMax = new Vector2(0.9f, 0.09f);
            mrt.offsetMin = Vector2.zero; mrt.offsetMax = Vector2.zero;
            var track = meter.AddComponent<Image>();
            track.color = Palette.WithAlpha(Palette.OffWhite, 0.2f);
            track.raycastTarget = false;
            var fill = new GameObject("Level");
            fill.transform.SetParent(meter.transform, false);
            b._meterFill = fill.AddComponent<RectTransform>();
            b._meterFill.anchorMin = Vector2.zero;
            // The fill stretches from the meter's left edge; Update widens it by moving
            // anchorMax.x between 0 and 1.
            b._meterFill.anchorMax = new Vector2(0f, 1f);
            b._meterFill.offsetMin = Vector2.zero; b._meterFill.offsetMax = Vector2.zero;
            var fillImg = fill.AddComponent<Image>();
            fillImg.color = Palette.VoiceSelected;
            fillImg.raycastTarget = false;

            // A refused take goes straight to Say, so the recorder's own reason appears in the
            // status label.
            b._recorder = VoiceRecorder.Attach(go, owner);
            b._recorder.OnTakeCaptured = b.OnTakeCaptured;
            b._recorder.OnTakeRefused = b.Say;
            b.Refresh();
            return b;
        }

        private TextMeshProUGUI Label(RectTransform parent, string name, Vector2 aMin, Vector2 aMax, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = aMin; rt.anchorMax = aMax;
            // The text is inset 24 units from each side, 8 from the bottom and 16 from the top of
            // its anchor band.
            rt.offsetMin = new Vector2(24f, 8f); rt.offsetMax = new Vector2(-24f, -16f);
            var t = go.AddComponent<TextMeshProUGUI>();
            var font = FontConfig.GetWriterFont(WriterFontRole.WrittenIn);
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = Palette.OffWhite;
            t.alignment = align;
            t.enableWordWrapping = true;
            t.raycastTarget = false;
            return t;
        }

        /// <summary>Re-reads the line in the booth: who says it, its words and its place among that speaker's lines.</summary>
        public void Refresh()
        {
            // Guards against being called before Build has made the labels.
            if (_lineLabel == null) return;
            VoiceTheater theater = _owner != null ? _owner.VoiceTheater : null;
            string id = theater != null ? theater.BoothLineId : null;
            if (string.IsNullOrEmpty(id))
            {
                _lineLabel.text = Loc.T("Pick a line of dialogue to record.");
            }
            else
            {
                theater.BoothLinePlace(out int number, out int total);
                string speaker = theater.BoothSpeaker;
                string words = StoryRegistry.Instance?.GetLocalizedText(id) ?? "";
                string place = total > 0 ? "  " + string.Format(Loc.T("line {0} of {1}"), number, total) : "";
                // An empty speaker reads as the narrator, and the words are trimmed and set in
                // curly quotes on a second line.
                _lineLabel.text = (string.IsNullOrEmpty(speaker) ? Loc.T("Narrator") : speaker) + place
                    + "\n\u201C" + words.Trim() + "\u201D";
            }
            UpdateStatus();
        }

        /// <summary>Space went down: start a take, or say why one can't start.</summary>
        public void BeginRecord()
        {
            // Ignored while a take is running or before Build has attached a recorder.
            if (_recorder == null || IsRecording) return;
            if (string.IsNullOrEmpty(_owner?.VoiceTheater?.BoothLineId))
            {
                Say(Loc.T("Pick a line of dialogue to record first."));
                return;
            }
            ListenManagerPanel.StopPreview();
            // A failed start shows the recorder's trouble, or a waking-up message when it reports
            // none.
            if (!_recorder.BeginTake())
            {
                string trouble = _recorder.Trouble();
                Say(string.IsNullOrEmpty(trouble) ? Loc.T("The microphone is still waking up — try again in a moment.") : trouble);
                return;
            }
            // Reached only when the take has begun, so refused attempts never reach PulseLedger.
            MiroRo.Analytics.PulseLedger.Consume("record a voice take");
            UpdateStatus();
        }

        /// <summary>Space came up: the take ends (the recorder hands it over a moment later).</summary>
        public void EndRecord()
        {
            if (_recorder == null || !IsRecording) return;
            // The samples arrive later through OnTakeCaptured; only the status changes here.
            _recorder.EndTake();
            UpdateStatus();
        }

        public void StopPlayback() => ListenManagerPanel.StopPreview();

        /// <summary>Another story was opened: drop any take in progress and the last message.</summary>
        public void ResetStory()
        {
            // The status label is not redrawn here; Update picks up the cleared message on the
            // next frame.
            _recorder?.CancelTake();
            _message = null;
            LastTakePath = null;
        }

        /// <summary>
        /// Harness only: files a made-up voiced take of <paramref name="seconds"/> for the line
        /// in the booth, through the same cleaning and filing as a real one.
        /// </summary>
        public void DriveInjectTake(float seconds)
        {
            // Falls back to 48000 Hz when there is no recorder or it reports no rate yet.
            int rate = _recorder != null && _recorder.SampleRate > 0 ? _recorder.SampleRate : 48000;
            float s = Mathf.Clamp(seconds, MIN_TAKE_S, MAX_TAKE_S);
            // For example, 2 s at 48000 Hz gives 96000 samples; the clamp keeps the length between
            // MIN_TAKE_S and MAX_TAKE_S worth of samples.
            var take = new float[(int)(s * rate)];
            // A 140 Hz voice with a few harmonics, spoken in 4 syllables a second.
            for (int i = 0; i < take.Length; i++)
            {
                float t = (float)i / rate;
                // A raised-cosine envelope: 0 at t = 0, 1 at 0.125 s, back to 0 at 0.25 s,
                // repeating four times a second.
                float syllable = 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * 4f * t);
                float voice = Mathf.Sin(2f * Mathf.PI * 140f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 280f * t)
                    + 0.25f * Mathf.Sin(2f * Mathf.PI * 420f * t);
                // The harmonics sum to at most 1.75 in size, so every sample stays within ±0.35.
                take[i] = 0.2f * syllable * voice;
            }
            // FileTake returns null when the take was refused, and the log shows that.
            string path = FileTake(take, rate);
            Debug.Log($"[VoiceBooth] DriveInjectTake {s:0.##}s -> {path ?? "(not filed)"}");
        }

        /// <summary>
        /// Real takes are filed at the recorder's current sample rate.
        /// </summary>
        private void OnTakeCaptured(float[] mono) => FileTake(mono, _recorder.SampleRate);

        /// <summary>
        /// Cleans a take and writes it as the booth line's recording. The line's earlier
        /// recording is moved into "earlier takes" beside it, so the new take is the one found.
        /// </summary>
        private string FileTake(float[] mono, int rate)
        {
            string lineId = _owner?.VoiceTheater?.BoothLineId;
            StoryRegistry reg = StoryRegistry.Instance;
            BankManager bm = BankManager.Instance;
            // Any missing piece (no booth line, registry, dialogue bank or samples) gets the same
            // prompt to pick a line.
            if (string.IsNullOrEmpty(lineId) || reg == null || bm?.Dialogues == null || mono == null || mono.Length == 0)
            {
                Say(Loc.T("Pick a line of dialogue to record first."));
                return null;
            }
            DialogueData d = bm.Dialogues.Get(lineId);
            // The tokened name is built from d, so a line without a text id gets one first, and d
            // is then read again from the bank.
            if (d != null && string.IsNullOrEmpty(d.text_id)) { reg.EnsureElementTextId(lineId); d = bm.Dialogues.Get(lineId); }
            string lang = reg.SelectedLanguage;
            // The dialogue's own chapter is used when set, else the registry's current chapter;
            // with no dialogue record there is no chapter and so no folder.
            string chapter = d == null ? null : string.IsNullOrEmpty(d.chapter) ? reg.CurrentChapterId : d.chapter;
            // The folder is AssetsPath/voiceover/<language filename form>, with the chapter placed
            // under it through SafePath.Under; it is null when any part is missing.
            string dir = d == null || string.IsNullOrEmpty(bm.AssetsPath) || string.IsNullOrEmpty(chapter) ? null
                : SafePath.Under(Path.Combine(bm.AssetsPath, "voiceover", LanguageCodes.FilenameForm(lang)), chapter);
            string name = d != null ? VoiceFileResolver.BuildTokenedName(lang, d) : "";
            if (dir == null || string.IsNullOrEmpty(name))
            {
                Say(Loc.T("This line can't be filed yet."));
                return null;
            }

            // Cloned first, so PrepareCapture and Produce work on a copy and the recorder's array
            // is left as it was.
            var take = (float[])mono.Clone();
            VoiceProduction.PrepareCapture(take, rate);
            take = VoiceProduction.Produce(take, rate, VoiceProduction.AUTO_NOISE, VoiceProduction.Tone.Neutral);

            string path = Path.Combine(dir, name + ".wav");
            // Only IO and access errors are caught; they are logged, shown in the status and
            // turned into a null result, while other exceptions propagate.
            try
            {
                Directory.CreateDirectory(dir);
                // The recording the resolver currently finds for the line may have a different
                // name from the new path. It is moved aside first, then any file already at the
                // new path, so that only the new take remains to be found.
                string old = VoiceFileResolver.ResolvePath(lang, chapter, d);
                if (!string.IsNullOrEmpty(old) && File.Exists(old)) MoveAside(old, dir);
                if (File.Exists(path)) MoveAside(path, dir);
                VoiceProduction.WriteWav(path, take, rate);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Debug.LogWarning($"[VoiceBooth] Could not file the take for {lineId}: {e.Message}");
                Say(Loc.T("The take couldn't be saved."));
                return null;
            }
            // Set only after the WAV is written; a failed filing keeps the previous value.
            LastTakePath = path;
            _owner?.VoiceTheater?.RefreshRecordingFor(lineId);
            // The duration is measured after production, at the given rate: 96000 samples at 48000
            // Hz shows "2.0 s".
            Say(string.Format(Loc.T("Take saved ({0:0.0} s)."), take.Length / (float)rate));
            Debug.Log($"[VoiceBooth] Filed {take.Length} samples at {rate} Hz for {lineId}: {path}");
            return path;
        }

        /// <summary>
        /// Moves a recording into the "earlier takes" folder beside it, under its stem plus a local
        /// time stamp and its extension. If a file of that name already exists, the name gets " 2",
        /// " 3" and so on until it is free.
        /// </summary>
        private static void MoveAside(string file, string dir)
        {
            string aside = Path.Combine(dir, EARLIER_TAKES);
            Directory.CreateDirectory(aside);
            string stem = Path.GetFileNameWithoutExtension(file), ext = Path.GetExtension(file);
            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string target = Path.Combine(aside, $"{stem} {stamp}{ext}");
            for (int n = 2; File.Exists(target); n++) target = Path.Combine(aside, $"{stem} {stamp} {n}{ext}");
            File.Move(file, target);
        }

        private void Say(string message)
        {
            // The message replaces any earlier one and restarts the MESSAGE_S window.
            _message = message;
            _messageUntil = Time.unscaledTime + MESSAGE_S;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Priority: the running timer, then a message still in its window, then microphone
            // trouble, then the hint.
            if (_statusLabel == null || _recorder == null) return;
            string s;
            if (IsRecording) s = string.Format(Loc.T("Recording… {0:0.0} s"), _recorder.TakeSeconds);
            else if (!string.IsNullOrEmpty(_message) && Time.unscaledTime < _messageUntil) s = _message;
            else
            {
                // Trouble is not shown while the microphone is off, so the hint is shown instead.
                string trouble = _recorder.State == VoiceRecorder.MicState.Off ? "" : _recorder.Trouble();
                s = !string.IsNullOrEmpty(trouble) ? trouble : Loc.T("Hold Space to record the line.");
            }
            // The text is assigned only when it changes, as this runs every frame.
            if (_statusLabel.text != s) _statusLabel.text = s;
        }

        private void Update()
        {
            if (_recorder == null) return;
            if (_meterFill != null)
                _meterFill.anchorMax = new Vector2(Mathf.Clamp01(_recorder.LiveLevel() * 4f), 1f);
            UpdateStatus();
        }
    }
}
