using System;
using System.Collections.Generic;
using System.Linq;
using MiroRo.Core;
using MiroRo.Data;
using MiroRo.Data.Banks;
using MiroRo.Input;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MiroRo.UI
{
    /// <summary>
    /// One numbered case of a fork in the Deets panel. A choice option shows its button text (a
    /// click edits it), can be dragged up or down to reorder and has a delete button; an evaluate
    /// case shows its checks (a click selects the case to edit them); a risk outcome shows its
    /// text and weight. A case past the fork's outgoing connections is marked as leading nowhere.
    /// </summary>
    public class DeetsCaseRow : DeetsFieldBase, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        private const float SWAP_SECONDS = 0.15f;
        private const float NUMBER_WIDTH = 34f;
        private const float BUTTON_WIDTH = 30f;

        public string ChildId { get; private set; }

        /// <summary>The option row behind a reorderable case; null for evaluate and risk cases.</summary>
        public IChildBankData ChildData { get; private set; }

        private int index;
        private int total;
        private int connectionCount;
        private bool readOnly;
        private Action<string, int> onSwap;
        private Action<string> onDelete;
        private Action onValueChanged;
        private Action onDragComplete;

        private RectTransform body;
        private TextMeshProUGUI numberText;
        private TextMeshProUGUI valueText;
        private GameObject deleteButton;
        private ScrollRect scroll;

        private bool dragging;
        private float dragStartY;
        private float swapFrom;
        private float swapElapsed = SWAP_SECONDS;

        /// <summary>An option of a choice (or another parent's child row): reorderable and deletable.</summary>
        public static DeetsCaseRow Create(Transform parent, IChildBankData child, int order, ElementType forkType,
            bool readOnly, int connCount, int siblingCount, Action<string, int> onSwap, Action<string> onDelete,
            Action onValueChanged, Action onDragComplete, DeetsPanel panel)
        {
            DeetsCaseRow row = Make(parent, child.Id, forkType.ToString(), order, connCount, siblingCount, panel);
            row.ChildData = child;
            row.readOnly = readOnly;
            row.onSwap = onSwap;
            row.onDelete = onDelete;
            row.onValueChanged = onValueChanged;
            row.onDragComplete = onDragComplete;

            string textId = (child as ChoiceOptionData)?.text_id;
            row.valueText.text = string.IsNullOrEmpty(textId) ? child.Id : ReadText(textId);
            if (!readOnly && !string.IsNullOrEmpty(textId))
                row.OnClick(() => row.EditText(textId));
            row.AddDeleteButton();
            row.RefreshNumberDisplay();
            return row;
        }

        /// <summary>A case of an evaluate: its checks, or "Otherwise" for the else case.</summary>
        public static DeetsCaseRow CreateEvaluateCaseRow(Transform parent, string caseId, EvaluateCaseData caseData,
            List<EvaluateConditionData> conditions, int index, bool isElse, int connCount, int siblingCount,
            Action<string, int> onSwap, Action<string> onDelete, Action onChanged, Action onRedundantCheckbox, DeetsPanel panel)
        {
            DeetsCaseRow row = Make(parent, caseId, "Evaluate", index, connCount, siblingCount, panel);
            row.onSwap = onSwap;
            row.onDelete = onDelete;
            row.onValueChanged = onChanged;
            row.valueText.text = isElse ? "Otherwise" : DescribeChecks(conditions, caseData.match);
            // The checks are edited on the case itself.
            row.OnClick(() => InputHandler.Instance?.SetSelection(caseId));

            if (!isElse && conditions.Count > 1)
            {
                // With several checks, whether all or any must hold.
                row.AddSideButton(caseData.match == "any" ? "any" : "all", () =>
                {
                    caseData.match = caseData.match == "any" ? "all" : "any";
                    BankManager.Instance?.EvaluateCases.Update(caseData);
                    onChanged?.Invoke();
                });
            }
            if (isElse || index == siblingCount - 1)
            {
                // Only the last case may be the fallback; its checks are then kept but not asked.
                row.AddSideButton(isElse ? "☑" : "☐", () =>
                {
                    caseData.is_else = !caseData.is_else;
                    BankManager.Instance?.EvaluateCases.Update(caseData);
                    onRedundantCheckbox?.Invoke();
                });
            }
            row.RefreshNumberDisplay();
            return row;
        }

        /// <summary>An outcome of a risk: its text and its weight (a click on the weight edits it).</summary>
        public static DeetsCaseRow CreateRiskCaseRow(Transform parent, RiskCaseData caseData, int index, int connCount,
            int siblingCount, Action onChanged, DeetsPanel panel)
        {
            DeetsCaseRow row = Make(parent, caseData.id, "Risk", index, connCount, siblingCount, panel);
            row.onValueChanged = onChanged;
            row.valueText.text = string.IsNullOrEmpty(caseData.text_id) ? caseData.id : ReadText(caseData.text_id);
            if (!string.IsNullOrEmpty(caseData.text_id))
                row.OnClick(() => row.EditText(caseData.text_id));
            row.AddSideButton("×" + caseData.weight.ToString("0.##"), () =>
            {
                SimpleTextInput.Instance?.ShowCentered(caseData.weight.ToString("0.##"), typed =>
                {
                    // A weight that does not parse, or is negative, leaves the outcome as it was.
                    if (!float.TryParse(typed, out float weight) || weight < 0f) return;
                    caseData.weight = weight;
                    BankManager.Instance?.RiskCases.Update(caseData);
                    onChanged?.Invoke();
                });
            });
            row.RefreshNumberDisplay();
            return row;
        }

        /// <summary>After a move in the bank: the number follows the row's new order.</summary>
        public void UpdateOrderData(int total)
        {
            this.total = total;
            if (ChildData != null) index = RankByOrder();
            ShowNumber();
        }

        /// <summary>After a case was added or deleted: the new count, and the number by order.</summary>
        public void UpdateAfterReorder(int total)
        {
            UpdateOrderData(total);
            if (deleteButton != null) deleteButton.SetActive(!readOnly && onDelete != null && total > 1);
        }

        /// <summary>The number from where the row stands among its siblings on screen.</summary>
        public void RefreshNumberDisplay()
        {
            List<DeetsCaseRow> rows = Siblings();
            int at = rows.IndexOf(this);
            if (at >= 0) index = at;
            ShowNumber();
        }

        /// <summary>Slides the row from <paramref name="dy"/> above where the layout put it back into place.</summary>
        public void StartSwapAnimation(float dy)
        {
            swapFrom = dy;
            swapElapsed = 0f;
            SetOffset(dy);
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            if (!CanReorder) { scroll?.OnBeginDrag(eventData); return; }
            dragging = true;
            dragStartY = eventData.position.y;
            swapElapsed = SWAP_SECONDS;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (!dragging) { scroll?.OnDrag(eventData); return; }
            SetOffset((eventData.position.y - dragStartY) / CanvasScale());
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (!dragging) { scroll?.OnEndDrag(eventData); return; }
            dragging = false;
            float dy = (eventData.position.y - dragStartY) / CanvasScale();
            SetOffset(0f);

            // Up the screen is towards the first case; each row's pitch is one slot.
            float pitch = Mathf.Max(1f, ((RectTransform)transform).rect.height);
            List<DeetsCaseRow> rows = Siblings();
            int from = rows.IndexOf(this);
            int to = Mathf.Clamp(from - Mathf.RoundToInt(dy / pitch), 0, rows.Count - 1);
            if (from >= 0 && to != from && rows[to].ChildData != null)
            {
                Debug.Log($"[DeetsCaseRow] {ChildId} moved from {from + 1} to {to + 1}");
                onSwap(ChildId, rows[to].ChildData.Order);
            }
            onDragComplete?.Invoke();
        }

        private bool CanReorder => !readOnly && onSwap != null && ChildData != null;

        private void Update()
        {
            if (swapElapsed >= SWAP_SECONDS) return;
            swapElapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(swapElapsed / SWAP_SECONDS);
            // Eased out, so the row settles into place.
            SetOffset(swapFrom * (1f - t) * (1f - t));
        }

        private static DeetsCaseRow Make(Transform parent, string id, string kind, int index, int connCount, int siblingCount, DeetsPanel panel)
        {
            var go = new GameObject($"CaseRow_{kind}_{id}", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var row = go.AddComponent<DeetsCaseRow>();
            row.Initialize(panel, id);
            row.ChildId = id;
            row.index = index;
            row.total = siblingCount;
            row.connectionCount = connCount;
            row.scroll = go.GetComponentInParent<ScrollRect>();
            row.Build();
            return row;
        }

        private void Build()
        {
            // The panel's layout keeps each row's own height, so the row sizes itself as the other fields do.
            var rootRect = (RectTransform)transform;
            rootRect.anchorMin = Vector2.zero;
            rootRect.anchorMax = new Vector2(1f, 0f);
            rootRect.pivot = new Vector2(0.5f, 0f);
            rootRect.sizeDelta = new Vector2(0f, panel.FieldHeight);
            var le = gameObject.AddComponent<LayoutElement>();
            le.preferredHeight = panel.FieldHeight;
            le.flexibleWidth = 1f;

            // The body is what the layout does not place: drags and swaps move it within the row.
            GameObject container = CreateFieldContainer(transform, panel.FieldHeight);
            body = (RectTransform)container.transform;
            body.anchorMin = Vector2.zero;
            body.anchorMax = Vector2.one;
            body.offsetMin = body.offsetMax = Vector2.zero;

            numberText = CreateValueText(body, "", 8f);
            numberText.rectTransform.anchorMax = new Vector2(0f, 1f);
            numberText.rectTransform.offsetMax = new Vector2(NUMBER_WIDTH, 0f);
            numberText.fontStyle = FontStyles.Bold;
            numberText.raycastTarget = false;

            valueText = CreateValueText(body, "", NUMBER_WIDTH + 6f);
            valueText.raycastTarget = false;
        }

        private void OnClick(Action action)
        {
            body.GetComponent<Button>().onClick.AddListener(() =>
            {
                // The end of a drag is not a click.
                if (!dragging) action();
            });
        }

        private void AddDeleteButton()
        {
            if (readOnly || onDelete == null) return;
            deleteButton = AddSideButton("×", () => onDelete(ChildId));
            deleteButton.GetComponentInChildren<TextMeshProUGUI>().color = Palette.ManagerSkin.Delete;
            deleteButton.SetActive(total > 1);
        }

        /// <summary>A small button at the right of the row; later ones stand left of earlier ones.</summary>
        private GameObject AddSideButton(string label, Action onClick)
        {
            int existing = body.GetComponentsInChildren<Button>(true).Length - 1;
            var go = new GameObject("Side_" + label, typeof(RectTransform), typeof(Image), typeof(Button));
            var rt = (RectTransform)go.transform;
            rt.SetParent(body, false);
            rt.anchorMin = new Vector2(1f, 0f);
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(BUTTON_WIDTH + (label.Length > 2 ? 16f : 0f), 0f);
            rt.anchoredPosition = new Vector2(-existing * (BUTTON_WIDTH + 20f), 0f);
            go.GetComponent<Image>().color = Palette.Transparent;
            var button = go.GetComponent<Button>();
            button.transition = Selectable.Transition.None;
            button.onClick.AddListener(() => onClick());
            TextMeshProUGUI text = CreateValueText(rt, label, 0f);
            text.alignment = TextAlignmentOptions.Center;
            text.rectTransform.offsetMax = Vector2.zero;
            text.raycastTarget = false;
            // The case's own words stop short of the buttons.
            valueText.rectTransform.offsetMax = new Vector2(-(existing + 1) * (BUTTON_WIDTH + 20f), 0f);
            return go;
        }

        private void ShowNumber()
        {
            if (numberText == null) return;
            // A case past the fork's connections leads nowhere yet.
            bool unconnected = index >= connectionCount;
            numberText.text = (index + 1).ToString();
            numberText.color = unconnected ? Palette.Error.Highlight : panel.LabelColor;
        }

        /// <summary>The case rows beside this one that are still live, in screen order.</summary>
        private List<DeetsCaseRow> Siblings()
        {
            var rows = new List<DeetsCaseRow>();
            Transform parent = transform.parent;
            if (parent == null) return rows;
            for (int i = 0; i < parent.childCount; i++)
            {
                var row = parent.GetChild(i).GetComponent<DeetsCaseRow>();
                // A deleted option is still a child until the frame ends; its data is inactive.
                if (row != null && (row.ChildData == null || row.ChildData.Active)) rows.Add(row);
            }
            return rows;
        }

        private int RankByOrder()
        {
            int rank = 0;
            foreach (DeetsCaseRow other in Siblings())
                if (other != this && other.ChildData != null && other.ChildData.Order < ChildData.Order) rank++;
            return rank;
        }

        private void SetOffset(float dy)
        {
            if (body != null) body.anchoredPosition = new Vector2(0f, dy);
        }

        private float CanvasScale()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            return canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        }

        private void EditText(string textId)
        {
            SimpleTextInput.Instance?.ShowCentered(ReadText(textId), typed =>
            {
                LanguageBankHelper.UpdateText(textId, Language(), typed);
                valueText.text = typed;
                onValueChanged?.Invoke();
            });
        }

        private static string DescribeChecks(List<EvaluateConditionData> conditions, string match)
        {
            if (conditions == null || conditions.Count == 0) return "(no checks yet)";
            var parts = conditions.Select(c =>
            {
                string name = BankManager.Instance?.Globals.Get(c.global)?.description;
                string op = FieldLabels.OperatorDisplayNames.TryGetValue(c.@operator ?? "", out string words) ? words : c.@operator;
                return $"{(string.IsNullOrEmpty(name) ? c.global : name)} {op} {c.value}";
            });
            return string.Join(match == "any" ? " or " : " and ", parts);
        }

        private static string ReadText(string textId)
        {
            var entry = BankManager.Instance?.GetLanguageBank(Language())?.Get(textId);
            string text = LanguageBankHelper.GetEffectiveText(entry, textId);
            return string.IsNullOrEmpty(text) ? "(empty)" : text;
        }

        /// <summary>The language being worked in, as the Deets panel reads it.</summary>
        private static string Language()
        {
            if (StoryRegistry.Instance != null)
                return StoryRegistry.Instance.SelectedLanguage?.ToLower() ?? "english";
            var langs = BankManager.Instance?.SupportedLanguages;
            return langs != null && langs.Count > 0 ? langs[0] : "english";
        }
    }
}
