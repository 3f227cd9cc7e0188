using MiroRo.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// The licence card shown over everything at launch until the user agrees. While it is up,
    /// the launch screen neither draws nor takes input. Agreeing is remembered in PlayerPrefs,
    /// so the card shows once per install; only the card's own button records it.
    /// </summary>
    public class LicenceCard : MonoBehaviour
    {
        private const string AGREED_KEY = "pt_licence_agreed";
        private const int SORTING_ORDER = 1000;

        private static LicenceCard _instance;

        /// <summary>True until the user has agreed on this install.</summary>
        public static bool ShouldShow => PlayerPrefs.GetInt(AGREED_KEY, 0) != 1;

        /// <summary>True while the card is up.</summary>
        public static bool IsBlockingLaunch => _instance != null;

        public static void Show()
        {
            if (_instance != null) return;
            var go = new GameObject("LicenceCard");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<LicenceCard>();
            _instance.Build();
        }

        private void Build()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SORTING_ORDER;
            gameObject.AddComponent<GraphicRaycaster>();

            // A scrim over the whole screen swallows clicks meant for what lies beneath.
            var scrim = MakeRect("Scrim", transform, Vector2.zero, Vector2.one).gameObject.AddComponent<Image>();
            scrim.color = Palette.Scrim.Heavy;

            var card = MakeRect("Card", transform, new Vector2(0.3f, 0.25f), new Vector2(0.7f, 0.75f));
            card.gameObject.AddComponent<Image>().color = Palette.Parchment.Standard;

            MakeText(card, "Title", Loc.T("Licence"), FontConfig.GetKleeSemiBold(), 40f,
                new Vector2(0.05f, 0.8f), new Vector2(0.95f, 0.95f));
            MakeText(card, "Body",
                Loc.T("This editor is licensed to you for making your own stories. Press I agree to accept the licence and start."),
                FontConfig.GetKleeRegular(), 26f, new Vector2(0.08f, 0.3f), new Vector2(0.92f, 0.78f));

            var button = MakeRect("Agree", card, new Vector2(0.35f, 0.07f), new Vector2(0.65f, 0.22f));
            button.gameObject.AddComponent<Image>().color = Palette.Success.Standard;
            button.gameObject.AddComponent<Button>().onClick.AddListener(Agree);
            MakeText(button, "Label", Loc.T("I agree"), FontConfig.GetKleeRegular(), 28f, Vector2.zero, Vector2.one);
        }

        private void Agree()
        {
            PlayerPrefs.SetInt(AGREED_KEY, 1);
            PlayerPrefs.Save();
            Debug.Log("[LicenceCard] Agreed.");
            _instance = null;
            Destroy(gameObject);
        }

        private static RectTransform MakeRect(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            var rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        private static void MakeText(RectTransform parent, string name, string text, TMP_FontAsset font, float size,
            Vector2 anchorMin, Vector2 anchorMax)
        {
            var tmp = MakeRect(name, parent, anchorMin, anchorMax).gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) tmp.font = font;
            tmp.text = text;
            tmp.fontSize = size;
            tmp.color = Palette.OffBlack;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.raycastTarget = false;
        }
    }
}
