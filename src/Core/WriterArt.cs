using UnityEngine;

namespace MiroRo.Core
{
    /// <summary>
    /// The desk art the writer's boards share (the blackboard, the chapters board, the
    /// illustrator's board and the layout maker's phone), loaded from Resources/Writer once.
    /// </summary>
    public static class WriterArt
    {
        // The frame art is drawn at 1811.136×1080 around the blackboard viewport, whose rect is
        // 867.384×991.988; both in canvas units, centres at x -53.104 and -474.284.
        private const float FRAME_ART_W = 1811.136f, FRAME_ART_H = 1080f, FRAME_ART_X = -53.103848f, FRAME_ART_Y = 0f;
        private const float BOARD_W = 867.38403f, BOARD_H = 991.988f, BOARD_X = -474.2835f, BOARD_Y = 1.9979775f;

        private static Texture2D _parchment;
        private static Sprite _frame, _phone, _phoneBody;

        /// <summary>The board's paper, tiled through a RawImage's uvRect.</summary>
        public static Texture2D Parchment => _parchment != null ? _parchment : (_parchment = Load<Texture2D>("Parchment"));
        public static Sprite Frame => _frame != null ? _frame : (_frame = Load<Sprite>("Frame"));
        /// <summary>The phone's backdrop half, behind the layout maker's viewport.</summary>
        public static Sprite Phone => _phone != null ? _phone : (_phone = Load<Sprite>("Phone"));
        /// <summary>The phone's body half, over the viewport.</summary>
        public static Sprite PhoneBody => _phoneBody != null ? _phoneBody : (_phoneBody = Load<Sprite>("PhoneBody"));

        /// <summary>
        /// The frame art's anchors relative to a board laid out like the blackboard viewport, so
        /// the frame sits around it as it does on the desk (it reaches past the board's edges).
        /// </summary>
        public static void FrameAnchors(out Vector2 anchorMin, out Vector2 anchorMax)
        {
            float boardLeft = BOARD_X - BOARD_W * 0.5f, boardBottom = BOARD_Y - BOARD_H * 0.5f;
            anchorMin = new Vector2((FRAME_ART_X - FRAME_ART_W * 0.5f - boardLeft) / BOARD_W,
                (FRAME_ART_Y - FRAME_ART_H * 0.5f - boardBottom) / BOARD_H);
            anchorMax = new Vector2((FRAME_ART_X + FRAME_ART_W * 0.5f - boardLeft) / BOARD_W,
                (FRAME_ART_Y + FRAME_ART_H * 0.5f - boardBottom) / BOARD_H);
        }

        private static T Load<T>(string name) where T : Object => Resources.Load<T>("Writer/" + name);
    }
}
