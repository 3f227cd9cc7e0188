using System;
using System.Collections;
using System.IO;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using UnityEngine;
using UnityEngine.Networking;

namespace MiroRo.UI
{
    /// <summary>
    /// Manager 2, Listen: the story's sounds (the AudioManager bank), each with a preview button.
    /// In pick mode a click on a sound hands its id to the caller; closing without a pick hands
    /// back null. The preview player is shared: the voice booth and the theater play recordings
    /// through <see cref="PlayPreview"/> too, so only one sound is heard at a time.
    /// </summary>
    public class ListenManagerPanel : ListPanelBase
    {
        public static ListenManagerPanel Instance { get; private set; }

        private Action<string> _onPicked;

        // The one preview: the file playing (or loading), and a ticket that outdates a load when
        // another preview or a stop comes first.
        private AudioSource _source;
        private string _previewPath;
        private bool _loading;
        private int _ticket;

        protected override string Title => _onPicked != null ? "Pick a sound" : "Listen — sounds";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        public void OpenPickMode(Action<string> onPicked)
        {
            // A pick already waiting is cancelled first, so its caller is not left hanging.
            Close();
            _onPicked = onPicked;
            Show();
        }

        /// <summary>Plays a sound file, stopping whatever preview was playing.</summary>
        public static void PlayPreview(string path)
        {
            ListenManagerPanel host = Host();
            host.StopPlaying();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogWarning($"[ListenManagerPanel] No sound file at {path}");
                return;
            }
            host._previewPath = path;
            host._loading = true;
            host.StartCoroutine(host.LoadAndPlay(path, host._ticket));
        }

        public static void StopPreview()
        {
            if (Instance != null) Instance.StopPlaying();
        }

        /// <summary>True while <paramref name="path"/> is the preview being loaded or heard.</summary>
        public static bool IsPlaying(string path)
        {
            ListenManagerPanel host = Instance;
            if (host == null || string.IsNullOrEmpty(path) || host._previewPath != path) return false;
            return host._loading || (host._source != null && host._source.isPlaying);
        }

        protected override void BuildRows()
        {
            var bank = BankManager.Instance?.AudioManager;
            var sounds = bank?.GetActive().OrderBy(a => a.description, StringComparer.OrdinalIgnoreCase).ToList();
            AddRow("+", "Add a sound", AddSound);
            if (sounds == null || sounds.Count == 0) { AddNote("No sounds yet."); return; }
            foreach (AudioManagerData sound in sounds)
            {
                string id = sound.id;
                string path = SoundPath(sound.uri);
                var row = AddRow(string.IsNullOrEmpty(sound.description) ? id : sound.description,
                    string.IsNullOrEmpty(sound.tag) ? sound.uri : $"{sound.tag} · {sound.uri}",
                    _onPicked != null ? (Action)(() => Pick(id)) : null);
                AddRowButton(row, IsPlaying(path) ? "Stop" : "Play", () =>
                {
                    if (IsPlaying(path)) StopPreview();
                    else PlayPreview(path);
                    Refresh();
                });
                AddRowButton(row, "Used", () =>
                    ReferencesPanel.EnsureExists().Open($"Where \"{sound.description}\" is played", DependencyChecker.FindAudioReferences(id)));
            }
        }

        /// <summary>"+": copies the sound file the user picks into the story's audio folder and lists it under its name.</summary>
        private void AddSound()
        {
            string file = NativeFilePicker.PickSingleAudio("Add a sound");
            if (string.IsNullOrEmpty(file)) return;
            Directory.CreateDirectory(Path.Combine(BankManager.Instance.AssetsPath, "audio"));
            File.Copy(file, SoundPath(Path.GetFileName(file)), true);
            AudioManagerData sound = StoryRegistry.Instance.CreateAudioManagerEntry();
            sound.description = Path.GetFileNameWithoutExtension(file);
            sound.uri = Path.GetFileName(file);
            BankManager.Instance.AudioManager.Update(sound);
            BankManager.Instance.SaveDirty();
            Refresh();
        }

        /// <summary>The file of a sound's uri, inside the story's audio folder ("" when it leaves it).</summary>
        internal static string SoundPath(string uri)
        {
            string assets = BankManager.Instance?.AssetsPath;
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(assets)) return "";
            return SafePath.Under(Path.Combine(assets, "audio"), uri) ?? "";
        }

        private static ListenManagerPanel Host()
        {
            if (Instance == null)
                new GameObject("ListenManagerPanel").AddComponent<ListenManagerPanel>();
            return Instance;
        }

        private IEnumerator LoadAndPlay(string path, int ticket)
        {
            AudioType type = Path.GetExtension(path).ToLowerInvariant() == ".wav" ? AudioType.WAV : AudioType.MPEG;
            using (UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, type))
            {
                yield return request.SendWebRequest();
                // Stopped, or replaced by another preview, while loading.
                if (ticket != _ticket) yield break;
                _loading = false;
                AudioClip clip = request.result == UnityWebRequest.Result.Success ? DownloadHandlerAudioClip.GetContent(request) : null;
                if (clip == null)
                {
                    Debug.LogWarning($"[ListenManagerPanel] Could not load {path}: {request.error}");
                    _previewPath = null;
                    yield break;
                }
                if (_source == null) _source = gameObject.AddComponent<AudioSource>();
                _source.clip = clip;
                _source.Play();
                Debug.Log($"[ListenManagerPanel] Playing {Path.GetFileName(path)}");
            }
        }

        private void StopPlaying()
        {
            _ticket++;
            _loading = false;
            _previewPath = null;
            if (_source != null && _source.isPlaying) _source.Stop();
        }

        private void Pick(string id)
        {
            Action<string> done = _onPicked;
            // Cleared before closing, so Close does not also report a cancel.
            _onPicked = null;
            Close();
            Debug.Log($"[ListenManagerPanel] Picked {id}");
            done?.Invoke(id);
        }

        protected override void OnClosed()
        {
            // Leaving the manager silences its preview.
            StopPlaying();
            Action<string> done = _onPicked;
            _onPicked = null;
            done?.Invoke(null);
        }
    }
}
