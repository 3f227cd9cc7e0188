using System;
using System.Collections;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Export;
using UnityEngine;

namespace MiroRo.UI
{
    /// <summary>
    /// Manager 5, Legend: the story's cast (the legend characters, with their colours and
    /// translations), and the theater. Play exports the story into the export root, serves it on
    /// localhost through <see cref="TheaterServer"/> and opens it in the browser; ServeToPhone
    /// opens the same server to the local network.
    /// </summary>
    public class LegendManagerPanel : ListPanelBase
    {
        // The port the theater is served on (the harness's "serve" uses the same one).
        private const int PORT = 8123;

        public static LegendManagerPanel Instance { get; private set; }

        /// <summary>True from a Play click until the browser is asked to open (the export runs in between).</summary>
        public bool IsLaunching { get; private set; }

        /// <summary>True while the theater server is up, locally or on the network.</summary>
        public bool IsServing => TheaterServer.IsRunning;

        protected override string Title => "Legend — the cast";

        private void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        /// <summary>Exports the story and opens it in the theater. A second click while launching is ignored.</summary>
        public void Play()
        {
            if (IsLaunching) return;
            StartCoroutine(PlayRoutine());
        }

        /// <summary>Serves the theater to the local network too, so a phone on the same Wi-Fi can open it.</summary>
        public void ServeToPhone()
        {
            if (TheaterServer.IsOnNetwork) return;
            // The server takes its network setting at start, so a local-only one is restarted.
            TheaterServer.Stop();
            TheaterServer.Start(PORT, lan: true);
            Debug.Log($"[LegendManagerPanel] Serving to phones at {PhonePlayUrl()}");
            if (IsOpen) Refresh();
        }

        /// <summary>The address a phone on the same network opens, or null when this machine has none.</summary>
        public string PhonePlayUrl()
        {
            string ip = LanAddress();
            return ip == null ? null : PlayUrl(ip);
        }

        protected override void BuildRows()
        {
            AddRow(IsLaunching ? "Loading…" : IsServing ? "Play again" : "Play the story",
                IsServing ? PlayUrl("localhost") : null, Play, true);
            if (IsServing && !TheaterServer.IsOnNetwork) AddRow("Play on your phone", null, ServeToPhone);
            else if (TheaterServer.IsOnNetwork) AddNote("On your phone: " + (PhonePlayUrl() ?? "no network found"));

            BankManager bm = BankManager.Instance;
            var cast = bm?.LegendCharacters?.GetActive()
                .OrderBy(c => c.source_name, StringComparer.OrdinalIgnoreCase).ToList();
            AddRow("Add a character", null, () => { Close(); LegendCharacterScanner.OpenCreateQuiz(); });
            if (cast == null || cast.Count == 0) { AddNote("No characters yet."); return; }
            foreach (LegendCharacterData character in cast)
            {
                int translations = bm.LegendCharacterTranslations?.CountByParent(character.id) ?? 0;
                string detail = string.IsNullOrEmpty(character.color_hex) ? "no colour" : "#" + character.color_hex.TrimStart('#');
                if (translations > 0) detail += translations == 1 ? " · 1 translation" : $" · {translations} translations";
                AddRow(string.IsNullOrEmpty(character.source_name) ? character.id : character.source_name, detail,
                    () => { Close(); LegendCharacterScanner.OpenEditQuiz(character.id); });
            }
        }

        private IEnumerator PlayRoutine()
        {
            IsLaunching = true;
            if (IsOpen) Refresh();
            // One frame passes first, so "Loading…" is on screen while the export holds the frame.
            yield return null;
            try
            {
                TheaterExporter exporter = TheaterExporter.Instance;
                string root = ExportArchiver.ResolveExportRoot();
                if (exporter == null || string.IsNullOrEmpty(root))
                {
                    MessageToast.Show("There is nowhere to play the story yet — open a story first.");
                    yield break;
                }
                string story = ProjectFolderManager.CurrentProjectName ?? "";
                TheaterServer.MarkPlay(story);
                if (!exporter.Export(root, out ValidationReport report))
                {
                    // The toast lists what blocked the export.
                    ExportToast.Show(false, report, false);
                    yield break;
                }
                if (!TheaterServer.IsRunning) TheaterServer.Start(PORT);
                string url = PlayUrl("localhost");
                Debug.Log($"[LegendManagerPanel] Play {story} at {url}");
                Application.OpenURL(url);
            }
            finally
            {
                IsLaunching = false;
                if (IsOpen) Refresh();
            }
        }

        private static string PlayUrl(string host) =>
            $"http://{host}:{TheaterServer.Port}/?story={Uri.EscapeDataString(ProjectFolderManager.CurrentProjectName ?? "")}";

        /// <summary>This machine's IPv4 address on its first working network, read without sending anything.</summary>
        private static string LanAddress()
        {
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork)
                            return address.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LegendManagerPanel] No network address: {ex.Message}");
            }
            return null;
        }
    }
}
