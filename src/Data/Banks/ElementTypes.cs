/*
 * Defines the serializable row types for story elements: an abstract base that holds id, active,
 * chapter and spotlight, and one subclass per element kind. Each subclass adds its own public
 * fields with defaults, an IdPrefix constant and a static CsvColumns array of column names. The
 * base fields are public fields that the Id and Active properties wrap, so IBankData consumers and
 * field-based serialization read the same stored values.
 */
using System;
using UnityEngine;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Abstract with a protected constructor, so only the subclasses below can be created. Id and
    /// Active satisfy IBankData by reading and writing the public fields directly, so each value is
    /// stored once.
    /// </summary>
    [Serializable]
    public abstract class ElementData : IBankData
    {
        public string id;
        public string Id { get => id; set => id = value; }

        public bool Active { get => active; set => active = value; }
        /// <summary>
        /// Starts true, so a freshly constructed element of any kind is active until something sets
        /// it false.
        /// </summary>
        public bool active = true;

        /// <summary>
        /// chapter starts empty and spotlight starts at 0 for every subclass. Every CsvColumns list
        /// below begins with these four base names, in the order id, active, chapter, spotlight.
        /// </summary>
        public string chapter = "";
        public float spotlight;

        protected ElementData() { }
    }

    [Serializable]
    public class DialogueData : ElementData
    {
        public const string IdPrefix = "d";

        public string text_id = "";
        /// <summary>
        /// bubble_type is the only string in this type with a non-empty default, "normal".
        /// </summary>
        public string bubble_type = "normal";
        public string differentiator = "";
        public bool no_bubble, timing_override;

        public DialogueData() { spotlight = 0f; }

        /// <summary>
        /// Column order differs from field order: timing_override comes before text_id, and
        /// no_bubble sits between text_id and bubble_type.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "timing_override", "text_id", "no_bubble", "bubble_type", "differentiator"
        };
    }

    [Serializable]
    public class SoundData : ElementData
    {
        public const string IdPrefix = "s";

        public string audio_id = "";
        public float fade_in, fade_out;
        public bool wait;

        public SoundData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "audio_id", "fade_in", "fade_out", "wait"
        };
    }

    [Serializable]
    public class ActionData : ElementData
    {
        public const string IdPrefix = "a";

        public string global = "";
        public bool announced;
        public string announcement = "";

        public ActionData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "global", "announced", "announcement"
        };
    }

    [Serializable]
    public class DescriptionData : ElementData
    {
        public const string IdPrefix = "de";

        public string text_id = "";
        public string kind = "";
        public bool timing_override;

        /// <summary>
        /// Shares text_id and timing_override with DialogueData but has no bubble fields. Its kind
        /// field starts empty.
        /// </summary>
        public DescriptionData() { spotlight = 0f; }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "timing_override", "text_id", "kind"
        };
    }

    [Serializable]
    public class ChoiceData : ElementData
    {
        public const string IdPrefix = "c";

        /// <summary>
        /// ChoiceData, EvaluateData and RiskData all carry prompt_text_id. Of the three, only
        /// EvaluateData adds announced, a flag that ActionData also has.
        /// </summary>
        public string prompt_text_id = "";

        public ChoiceData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "prompt_text_id"
        };
    }

    [Serializable]
    public class EvaluateData : ElementData
    {
        public const string IdPrefix = "e";

        public string prompt_text_id = "";
        public bool announced;

        public EvaluateData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "prompt_text_id", "announced"
        };
    }

    [Serializable]
    public class RiskData : ElementData
    {
        public const string IdPrefix = "r";

        public string prompt_text_id = "";

        public RiskData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "prompt_text_id"
        };
    }

    [Serializable]
    public class ChoiceCaseData : ElementData
    {
        public const string IdPrefix = "cc";

        public string text_id = "";
        public string gate_global = "";
        /// <summary>
        /// A new case starts with gate_operator "==", an empty gate_global and gate_value, and
        /// gate_is_global, gate_key_event and is_skip all false.
        /// </summary>
        public string gate_operator = "==";
        public string gate_value = "";
        public bool gate_is_global, gate_key_event;
        public bool is_skip;

        public ChoiceCaseData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight",
            "text_id", "gate_global", "gate_operator", "gate_value",
            "gate_is_global", "gate_key_event", "is_skip"
        };
    }

    [Serializable]
    public class EvaluateCaseData : ElementData
    {
        public const string IdPrefix = "ev";

        public bool is_else;
        /// <summary>
        /// match starts as "all" and is_else starts false.
        /// </summary>
        public string match = "all";

        public EvaluateCaseData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "is_else", "match"
        };
    }

    [Serializable]
    public class RiskCaseData : ElementData
    {
        public const string IdPrefix = "rc";

        public string text_id = "";
        /// <summary>
        /// A new case starts with weight 1 and mod_operator "+". Its other strings start empty.
        /// </summary>
        public float weight = 1f;
        public string mod = "";
        public string mod_operator = "+";
        public string color = "";
        public string global = "";

        public RiskCaseData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight",
            "text_id", "weight", "mod", "mod_operator", "color", "global"
        };
    }

    [Serializable]
    public class HomecomingData : ElementData
    {
        public const string IdPrefix = "h";

        /// <summary>
        /// HomecomingData and TurnData add no fields, so their CsvColumns hold only the four base
        /// columns.
        /// </summary>
        public HomecomingData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight"
        };
    }

    [Serializable]
    public class BeginningData : ElementData
    {
        public const string IdPrefix = "b";

        /// <summary>
        /// BeginningData and EocData each add only name, which starts empty and is listed as the
        /// fifth column.
        /// </summary>
        public string name = "";

        public BeginningData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "name"
        };
    }

    [Serializable]
    public class TurnData : ElementData
    {
        public const string IdPrefix = "t";

        public TurnData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight"
        };
    }

    [Serializable]
    public class EocData : ElementData
    {
        public const string IdPrefix = "z";

        public string name = "";

        public EocData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "chapter", "spotlight", "name"
        };
    }
}
