/*
 * Plain data classes that Newtonsoft.Json turns into exported chapter, globals, text, voice and
 * character records. Each field's JSON key comes from its JsonProperty attribute. Fields marked
 * NullValueHandling.Ignore are left out when null, while unmarked reference fields are written as
 * null and value fields are always written. Maps are SortedDictionary, so their keys come out in
 * sorted order rather than insertion order. Frames hold cards as plain objects, and each card
 * class carries a fixed "type" string so readers can tell the kinds apart.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MiroRo.Export
{
    // ---------- Chapter ----------
    public class ChapterJson
    {
        /// <summary>
        /// Has no null handling and starts as an empty list, so an empty array is written when
        /// nothing is added.
        /// </summary>
        [JsonProperty("supportedLanguages")]
        public List<string> supportedLanguages = new List<string>();

        /// <summary>
        /// A two-level map of FrameJson objects. Both levels use the default string comparer, which
        /// sorts culture-sensitively; CharacterEntry.names uses ordinal order instead.
        /// </summary>
        [JsonProperty("sheets")]
        public SortedDictionary<string, SortedDictionary<string, FrameJson>> sheets
            = new SortedDictionary<string, SortedDictionary<string, FrameJson>>();
    }

    public class FrameJson
    {
        /// <summary>
        /// Nullable so the key can be left out. Null omits it, but an explicit false is still
        /// written as false.
        /// </summary>
        [JsonProperty("endOfChapter", NullValueHandling = NullValueHandling.Ignore)]
        public bool? endOfChapter;

        /// <summary>
        /// When null the key is omitted entirely. When set, all three ChapterLinkJson fields are
        /// written, with null for any that are unset.
        /// </summary>
        [JsonProperty("next", NullValueHandling = NullValueHandling.Ignore)]
        public ChapterLinkJson next;

        /// <summary>
        /// Declared as object so any card class can be added. Newtonsoft serializes each entry by
        /// its runtime type. Deserializing back into this list yields JObject values rather than
        /// card instances.
        /// </summary>
        [JsonProperty("cards")]
        public List<object> cards = new List<object>();

        /// <summary>
        /// Defaults to an empty string and has no null handling, so a frame with no jump set still
        /// writes "jump": "".
        /// </summary>
        [JsonProperty("jump")]
        public string jump = "";
    }

    public class ChapterLinkJson
    {
        [JsonProperty("chapter")]
        public string chapter;

        [JsonProperty("sheet")]
        public string sheet;

        [JsonProperty("position")]
        public string position;
    }

    /// <summary>
    /// Non-nullable floats such as fade, slideSpeed and the entry values are always written, as 0
    /// when unset. animation has no null handling and is written as null when unset. duration,
    /// entryPersonality, textId and zIndex are omitted when null.
    /// </summary>
    public class ImageCard
    {
        [JsonProperty("type")]
        public string type = "image";

        [JsonProperty("duration", NullValueHandling = NullValueHandling.Ignore)]
        public float? duration;

        [JsonProperty("fade")]
        public float fade;

        [JsonProperty("images")]
        public List<ImageRef> images = new List<ImageRef>();

        [JsonProperty("animation")]
        public string animation;

        [JsonProperty("slideSpeed")]
        public float slideSpeed;

        [JsonProperty("entryAngle")]
        public float entryAngle;

        [JsonProperty("entryOffset")]
        public float entryOffset;

        [JsonProperty("entrySpeed")]
        public float entrySpeed;

        [JsonProperty("entryPersonality", NullValueHandling = NullValueHandling.Ignore)]
        public string entryPersonality;

        [JsonProperty("textId", NullValueHandling = NullValueHandling.Ignore)]
        public string textId;

        [JsonProperty("zIndex", NullValueHandling = NullValueHandling.Ignore)]
        public int? zIndex;
    }

    /// <summary>
    /// Shares its x, y, width and height layout with ImageManagerEntry. uri and imageId are written
    /// as null when unset.
    /// </summary>
    public class ImageRef
    {
        [JsonProperty("imageId")]
        public string imageId;

        [JsonProperty("uri")]
        public string uri;

        [JsonProperty("x")]
        public int x;

        [JsonProperty("y")]
        public int y;

        [JsonProperty("width")]
        public int width;

        [JsonProperty("height")]
        public int height;

        /// <summary>
        /// Omitted when null, so an image with no condition carries no "eval" key.
        /// </summary>
        [JsonProperty("eval", NullValueHandling = NullValueHandling.Ignore)]
        public EvalCondition eval;
    }

    public class DialogueCard
    {
        [JsonProperty("type")]
        public string type = "dialogue";

        /// <summary>
        /// Unlike in ImageCard, textId here has no null handling and is always written, even when
        /// null.
        /// </summary>
        [JsonProperty("textId")]
        public string textId;

        [JsonProperty("noBubble", NullValueHandling = NullValueHandling.Ignore)]
        public bool? noBubble;

        [JsonProperty("bubbleType", NullValueHandling = NullValueHandling.Ignore)]
        public string bubbleType;

        [JsonProperty("duration", NullValueHandling = NullValueHandling.Ignore)]
        public float? duration;

        /// <summary>
        /// Omitted when null. An empty dictionary is still written as {}, so use null to drop the
        /// key.
        /// </summary>
        [JsonProperty("bubbleImage", NullValueHandling = NullValueHandling.Ignore)]
        public SortedDictionary<string, ImageRef> bubbleImage;
    }

    public class DescriptionCard
    {
        [JsonProperty("type")]
        public string type = "description";

        [JsonProperty("textId")]
        public string textId;

        [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
        public string kind;
    }

    public class AudioCard
    {
        [JsonProperty("type")]
        public string type = "audio";

        [JsonProperty("audioId")]
        public string audioId;

        [JsonProperty("fadeIn")]
        public float fadeIn;

        [JsonProperty("fadeOut")]
        public float fadeOut;

        [JsonProperty("wait")]
        public bool wait;

        [JsonProperty("caption", NullValueHandling = NullValueHandling.Ignore)]
        public string caption;

        [JsonProperty("artImage", NullValueHandling = NullValueHandling.Ignore)]
        public SortedDictionary<string, ImageRef> artImage;
    }

    public class OperationCard
    {
        [JsonProperty("type")]
        public string type = "operation";

        /// <summary>
        /// Written even when null, as it has no null handling, unlike announcement below.
        /// </summary>
        [JsonProperty("global")]
        public string global;

        [JsonProperty("announcement", NullValueHandling = NullValueHandling.Ignore)]
        public string announcement;

        [JsonProperty("operations")]
        public List<Operation> operations = new List<Operation>();
    }

    public class Operation
    {
        /// <summary>
        /// The field is named op because operator is a C# keyword; JsonProperty maps it to
        /// "operator". EvalCondition.op does the same.
        /// </summary>
        [JsonProperty("operator")]
        public string op;

        [JsonProperty("value")]
        public string value;

        /// <summary>
        /// Always written, false included. EvalCondition.isGlobal instead drops false values.
        /// </summary>
        [JsonProperty("isGlobal")]
        public bool isGlobal;
    }

    public class ButtonGate
    {
        [JsonProperty("type")]
        public string type = "button";

        [JsonProperty("textId", NullValueHandling = NullValueHandling.Ignore)]
        public string textId;

        [JsonProperty("buttons")]
        public List<ButtonEntry> buttons = new List<ButtonEntry>();
    }

    public class ButtonEntry
    {
        [JsonProperty("textId")]
        public string textId;

        [JsonProperty("jump")]
        public string jump;

        /// <summary>
        /// Null omits the key, but an empty list is written as [], which a reader may treat
        /// differently from no gate.
        /// </summary>
        [JsonProperty("gate", NullValueHandling = NullValueHandling.Ignore)]
        public List<EvalCondition> gate;

        /// <summary>
        /// Always written; false is output explicitly.
        /// </summary>
        [JsonProperty("isSkip")]
        public bool isSkip;
    }

    public class IfElseGate
    {
        [JsonProperty("type")]
        public string type = "ifelse";

        [JsonProperty("textId", NullValueHandling = NullValueHandling.Ignore)]
        public string textId;

        [JsonProperty("conditions")]
        public List<IfElseCondition> conditions = new List<IfElseCondition>();
    }

    public class IfElseCondition
    {
        [JsonProperty("jump")]
        public string jump;

        /// <summary>
        /// Omitted when null. jump has no null handling and is always written.
        /// </summary>
        [JsonProperty("match", NullValueHandling = NullValueHandling.Ignore)]
        public string match;

        [JsonProperty("evals")]
        public List<EvalCondition> evals = new List<EvalCondition>();
    }

    public class EvalCondition
    {
        /// <summary>
        /// Every field except isGlobal is omitted when null, so one class can be written with any
        /// subset of its fields set.
        /// </summary>
        [JsonProperty("globalId", NullValueHandling = NullValueHandling.Ignore)]
        public string globalId;

        [JsonProperty("operator", NullValueHandling = NullValueHandling.Ignore)]
        public string op;

        /// <summary>
        /// Typed as object, so Newtonsoft writes whatever runtime value is stored. An int stays a
        /// JSON number, a bool a JSON boolean and a string a JSON string.
        /// </summary>
        [JsonProperty("value", NullValueHandling = NullValueHandling.Ignore)]
        public object value;

        /// <summary>
        /// DefaultValueHandling.Ignore drops the key when the value is false. Only true appears in
        /// the output.
        /// </summary>
        [JsonProperty("isGlobal", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool isGlobal;

        [JsonProperty("keyEventId", NullValueHandling = NullValueHandling.Ignore)]
        public string keyEventId;

        [JsonProperty("keyEventLabel", NullValueHandling = NullValueHandling.Ignore)]
        public string keyEventLabel;
    }

    public class ChanceGate
    {
        [JsonProperty("type")]
        public string type = "chance";

        [JsonProperty("textId", NullValueHandling = NullValueHandling.Ignore)]
        public string textId;

        [JsonProperty("weights")]
        public List<ChanceWeight> weights = new List<ChanceWeight>();
    }

    public class ChanceWeight
    {
        /// <summary>
        /// Always written, including 0, since it is a non-nullable int.
        /// </summary>
        [JsonProperty("weight")]
        public int weight;

        [JsonProperty("textId")]
        public string textId;

        /// <summary>
        /// mod, color, textColor and global are each omitted when null. textId and jump are written
        /// as null when unset.
        /// </summary>
        [JsonProperty("mod", NullValueHandling = NullValueHandling.Ignore)]
        public string mod;

        [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
        public string color;

        [JsonProperty("textColor", NullValueHandling = NullValueHandling.Ignore)]
        public string textColor;

        [JsonProperty("global", NullValueHandling = NullValueHandling.Ignore)]
        public string global;

        [JsonProperty("jump")]
        public string jump;
    }

    // ---------- Globals ----------
    public class GlobalsJson
    {
        /// <summary>
        /// Scalar fields other than script_mode and series are always written, as null when unset.
        /// </summary>
        [JsonProperty("root")]
        public string root;

        [JsonProperty("beginning_position")]
        public string beginning_position;

        [JsonProperty("beginning_sheet")]
        public string beginning_sheet;

        [JsonProperty("export_id")]
        public string export_id;

        [JsonProperty("exported_at")]
        public string exported_at;

        /// <summary>
        /// Nullable so the key can be left out. Null omits it and false is written explicitly.
        /// </summary>
        [JsonProperty("script_mode", NullValueHandling = NullValueHandling.Ignore)]
        public bool? script_mode;

        [JsonProperty("series", NullValueHandling = NullValueHandling.Ignore)]
        public SeriesJson series;

        /// <summary>
        /// Sorted by key with the default culture-sensitive string comparer, like the image and
        /// audio maps below.
        /// </summary>
        [JsonProperty("globals")]
        public SortedDictionary<string, GlobalEntry> globals
            = new SortedDictionary<string, GlobalEntry>();

        [JsonProperty("image_manager")]
        public SortedDictionary<string, ImageManagerEntry> image_manager
            = new SortedDictionary<string, ImageManagerEntry>();

        [JsonProperty("audio_manager")]
        public SortedDictionary<string, AudioManagerEntry> audio_manager
            = new SortedDictionary<string, AudioManagerEntry>();
    }

    public class SeriesJson
    {
        [JsonProperty("name")]
        public string name = "";

        [JsonProperty("start_chapter")]
        public string start_chapter = "";

        /// <summary>
        /// A list, so it keeps its insertion order. The chapters map below is sorted by key.
        /// </summary>
        [JsonProperty("order")]
        public List<string> order = new List<string>();

        [JsonProperty("chapters")]
        public SortedDictionary<string, SeriesChapterJson> chapters
            = new SortedDictionary<string, SeriesChapterJson>();
    }

    public class SeriesChapterJson
    {
        [JsonProperty("name")]
        public string name = "";

        /// <summary>
        /// Omitted when null, unlike the same-named required fields on GlobalsJson.
        /// </summary>
        [JsonProperty("beginning_sheet", NullValueHandling = NullValueHandling.Ignore)]
        public string beginning_sheet;

        [JsonProperty("beginning_position", NullValueHandling = NullValueHandling.Ignore)]
        public string beginning_position;
    }

    public class GlobalEntry
    {
        [JsonProperty("description")]
        public string description;

        /// <summary>
        /// Typed as object and serialized by its runtime type, like EvalCondition.value.
        /// </summary>
        [JsonProperty("value")]
        public object value;
    }

    public class ImageManagerEntry
    {
        [JsonProperty("description")]
        public string description;

        [JsonProperty("uri")]
        public string uri;

        [JsonProperty("x")]
        public int x;

        [JsonProperty("y")]
        public int y;

        [JsonProperty("width")]
        public int width;

        [JsonProperty("height")]
        public int height;

        [JsonProperty("source")]
        public string source;
    }

    public class AudioManagerEntry
    {
        [JsonProperty("uri")]
        public string uri;

        /// <summary>
        /// Has no null handling, so an entry without an intro writes "introUri": null.
        /// </summary>
        [JsonProperty("introUri")]
        public string introUri;

        [JsonProperty("volume")]
        public float volume;

        [JsonProperty("tag")]
        public string tag;

        /// <summary>
        /// Always written, false included.
        /// </summary>
        [JsonProperty("loop")]
        public bool loop;
    }

    public class LanguageBankEntry
    {
        [JsonProperty("text")]
        public string text;

        /// <summary>
        /// Omitted when null. align has no null handling and is written as null when unset.
        /// </summary>
        [JsonProperty("character", NullValueHandling = NullValueHandling.Ignore)]
        public string character;

        [JsonProperty("x")]
        public float x;

        [JsonProperty("y")]
        public float y;

        [JsonProperty("width")]
        public float width;

        [JsonProperty("align")]
        public string align;

        /// <summary>
        /// Omitted when null. x, y and width are non-nullable floats and always written, as 0 when
        /// unset.
        /// </summary>
        [JsonProperty("duration", NullValueHandling = NullValueHandling.Ignore)]
        public float? duration;

        /// <summary>
        /// Omitted when null. An empty list is still written as [].
        /// </summary>
        [JsonProperty("vo", NullValueHandling = NullValueHandling.Ignore)]
        public List<VoiceVariation> vo;
    }

    public class VoiceVariation
    {
        [JsonProperty("voiceId")]
        public string voiceId;
    }

    public class VoiceBankEntry
    {
        [JsonProperty("uri")]
        public string uri;

        [JsonProperty("volume")]
        public float volume;
    }

    public class CharactersJson
    {
        [JsonProperty("characters")]
        public List<CharacterEntry> characters = new List<CharacterEntry>();
    }

    public class CharacterEntry
    {
        [JsonProperty("source_name")]
        public string source_name;

        [JsonProperty("color")]
        public string color;

        /// <summary>
        /// Uses StringComparer.Ordinal, so keys sort by character code and not by current culture.
        /// For example "Z" comes before "a" here, but under the default comparer used by the other
        /// maps "a" would come first.
        /// </summary>
        [JsonProperty("names")]
        public SortedDictionary<string, string> names
            = new SortedDictionary<string, string>(StringComparer.Ordinal);
    }
}
