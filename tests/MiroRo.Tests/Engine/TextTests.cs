// Tests for the engine stand-in's TextMeshPro: word wrap and measuring, finding characters under a point, typing into an input field.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using Xunit;

namespace MiroRo.Tests.Engine
{
    /// <summary>
    /// Same shared "Engine" collection, so these tests run one at a time with the other engine
    /// tests.
    /// </summary>
    [Collection("Engine")]
    public class TextTests
    {
        // A text with a 200 x 50 rect centred on (500, 500), which is also where screen points land.
        private static TextMeshProUGUI MakeText(string text, float width, float height)
        {
            var go = new GameObject("Text", typeof(RectTransform));
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.rectTransform.sizeDelta = new Vector2(width, height);
            // The pivot is the rect's centre, so this puts the centre at (500, 500).
            tmp.rectTransform.position = new Vector3(500f, 500f, 0f);
            tmp.fontSize = 20f;   // 10 units per character, 24 per line
            tmp.alignment = TextAlignmentOptions.TopLeft;
            tmp.text = text;
            return tmp;
        }

        [Fact]
        public void WordWrap_BreaksAtTheRectWidth_AndSetsPreferredHeight()
        {
            EngineLoop.Reset();
            // At width 95, "aaaa bbbb" is 9 characters, 90 units, and fits. Adding " cccc" would
            // reach 140, so "cccc" goes to the second line.
            var tmp = MakeText("aaaa bbbb cccc", 95f, 100f);
            tmp.enableWordWrapping = true;

            Assert.Equal(2, tmp.textInfo.lineCount);
            Assert.Equal(10, tmp.textInfo.lineInfo[0].characterCount);   // "aaaa bbbb " (the space it breaks at stays)
            // Two lines of 24 each.
            Assert.Equal(48f, tmp.preferredHeight, 3);
            Vector2 oneLine = tmp.GetPreferredValues(tmp.text);
            // Without a width nothing wraps: 14 characters give 140 units on one 24-unit line.
            Assert.Equal(140f, oneLine.x, 3);
            Assert.Equal(24f, oneLine.y, 3);
            // At width 45 only one four-letter word fits per line, giving three lines: 3 x 24 =
            // 72.
            Assert.Equal(72f, tmp.GetPreferredValues(tmp.text, 45f, 0f).y, 3);

            tmp.enableWordWrapping = false;
            Assert.Equal(1, tmp.textInfo.lineCount);
        }

        [Fact]
        public void TextUtilities_FindTheLinkAndCharacterUnderAPoint()
        {
            EngineLoop.Reset();
            var tmp = MakeText("<link=\"go\">ab</link> cd", 200f, 50f);
            // Local x runs from -100: 'b' covers -90..-80, 'c' -70..-60; the first line is 25 down to 1.
            Assert.Equal(0, TMP_TextUtilities.FindIntersectingLink(tmp, new Vector3(415f, 515f), null));
            // The hit at screen x 415 is local -85, which falls in 'b' inside link 0; y 515 is
            // local 15, on the first line. The link's ID is the tag's value.
            Assert.Equal("go", tmp.textInfo.linkInfo[0].GetLinkID());
            // Local -65 falls on 'c', which is outside the link, so the result is -1.
            Assert.Equal(-1, TMP_TextUtilities.FindIntersectingLink(tmp, new Vector3(435f, 515f), null));

            // The point lies above the text at local (-64, 40). The nearest character is 'c', at
            // index 3 after 'a', 'b' and the space.
            int ci = TMP_TextUtilities.FindNearestCharacter(tmp, new Vector3(436f, 540f), null, true);
            Assert.Equal(3, ci);
            Assert.Equal('c', tmp.textInfo.characterInfo[ci].character);
            // The opening tag takes 11 characters, "ab" 2 and the closing tag 7, then comes the
            // space, so 'c' sits at 21.
            Assert.Equal(21, tmp.textInfo.characterInfo[ci].index);   // offset in the source, tags included
        }

        [Fact]
        public void InputField_TypingThroughInput_ChangesTextAndFiresEvents()
        {
            EngineLoop.Reset();
            var go = new GameObject("Field", typeof(RectTransform));
            var field = go.AddComponent<TMP_InputField>();
            field.textComponent = MakeText("", 200f, 50f);
            var changes = new List<string>();
            string submitted = null, ended = null;
            field.onValueChanged.AddListener(v => changes.Add(v));
            field.onSubmit.AddListener(v => submitted = v);
            field.onEndEdit.AddListener(v => ended = v);

            field.ActivateInputField();
            Assert.True(field.isFocused);
            // Each character is typed in turn and '\b' deletes the last one, giving four value
            // changes in one frame.
            UnityEngine.Input.SetInputString("hix\b");
            EngineLoop.RunFrame();

            Assert.Equal("hi", field.text);
            Assert.Equal(new[] { "h", "hi", "hix", "hi" }, changes);
            Assert.Equal(2, field.caretPosition);
            Assert.Equal("hi", field.textComponent.text);

            // A newline submits: onSubmit and onEndEdit both get the text, and focus is lost.
            UnityEngine.Input.SetInputString("\n");
            EngineLoop.RunFrame();
            Assert.Equal("hi", submitted);
            Assert.Equal("hi", ended);
            Assert.False(field.isFocused);
        }
    }
}
