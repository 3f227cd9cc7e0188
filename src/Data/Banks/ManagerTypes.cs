/*
 * Declares the serializable row types for the manager banks. ManagerData supplies id and active
 * and implements IBankData. Each of the twelve subclasses adds public fields with defaults and a
 * static CsvColumns list whose first two names are always id and active. All subclasses except
 * ElementPositionData also declare an IdPrefix constant. The field defaults decide what a newly
 * constructed row holds.
 */
using System;

namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Base of every manager row (globals, sheets, positions, chapter config...). Like
    /// ElementData, the lowercase fields id and active are the first two CSV columns, and the
    /// properties give the bank the same values.
    /// </summary>
    [Serializable]
    public abstract class ManagerData : IBankData
    {
        public string id;
        /// <summary>New rows start active; a row saved with active false stays in the bank.</summary>
        public bool active = true;

        /// <summary>
        /// Both properties read and write the public fields directly, so a value set through
        /// IBankData is the same value the fields hold.
        /// </summary>
        public string Id { get => id; set => id = value; }
        public bool Active { get => active; set => active = value; }
    }

    [Serializable]
    public class AudioManagerData : ManagerData
    {
        public const string IdPrefix = "am";

        public string description = "";
        public string uri = "";
        public string intro_uri = "";
        /// <summary>
        /// A new audio row starts at volume 1, with tag "music" and loop false.
        /// </summary>
        public float volume = 1f;
        public string tag = "music";
        public bool loop;
        public string credit = "";

        public AudioManagerData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "description", "uri", "intro_uri", "volume", "tag", "loop", "credit"
        };
    }

    [Serializable]
    public class LegendCharacterData : ManagerData
    {
        public const string IdPrefix = "lc";

        /// <summary>
        /// LanguageBankHelper.CharacterHasNoColor matches this name trimmed and ignoring case, and
        /// it skips rows whose color_hex is empty.
        /// </summary>
        public string source_name = "";

        public string color_hex = "";

        public LegendCharacterData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "source_name", "color_hex"
        };
    }

    [Serializable]
    public class HomecomingLinkData : ManagerData
    {
        public const string IdPrefix = "hl";

        public string source_id = "";
        public string homecoming_id = "";

        public HomecomingLinkData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "source_id", "homecoming_id"
        };
    }

    [Serializable]
    public class ChapterLinkData : ManagerData
    {
        public const string IdPrefix = "cl";

        public string eoc_element_id = "";
        public string target_beginning_id = "";

        public ChapterLinkData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "eoc_element_id", "target_beginning_id"
        };
    }

    [Serializable]
    public class VariationTagData : ManagerData
    {
        public const string IdPrefix = "vt";

        public string description = "";
        public string if_global = "";
        /// <summary>
        /// Prefixed with @ because operator is a C# keyword; the column name below is the plain
        /// word "operator". A new tag compares with "==" against an empty value.
        /// </summary>
        public string @operator = "==";
        public string value = "";
        public bool is_global;

        public VariationTagData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "description", "if_global", "operator", "value", "is_global"
        };
    }

    [Serializable]
    public class VoiceManagerData : ManagerData
    {
        public const string IdPrefix = "vm";

        public string uri = "";
        /// <summary>
        /// Voice rows start at volume 1, the same as audio rows.
        /// </summary>
        public float volume = 1f;

        public VoiceManagerData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "uri", "volume"
        };
    }

    [Serializable]
    public class LanguageBankData : ManagerData
    {
        public const string IdPrefix = "lb";

        /// <summary>
        /// GetEffectivePosition reads the lang_ box only while use_lang_coords is true. All three
        /// values start at 0.
        /// </summary>
        public bool use_lang_coords;
        public int lang_x, lang_y, lang_width;

        public string type = "";
        public string text = "";
        public string character = "";
        /// <summary>
        /// 500, 100 and 600 match GetEffectivePosition's null fallback and CreateEntry's default
        /// parameters.
        /// </summary>
        public int x = 500;
        public int y = 100;
        public int width = 600;
        public string align = "center";

        public LanguageBankData() { }

        /// <summary>
        /// use_lang_coords and the lang_ box are listed last, after align, even though they are
        /// declared first.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "type", "text", "character", "x", "y", "width", "align",
            "use_lang_coords", "lang_x", "lang_y", "lang_width"
        };
    }

    [Serializable]
    public class GlobalVariableData : ManagerData
    {
        public const string IdPrefix = "gm";

        public string description = "";
        public GlobalType type;
        /// <summary>
        /// value is stored as a string and starts as "0". display_order starts at 0.
        /// </summary>
        public string value = "0";
        public int display_order;

        public GlobalVariableData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "description", "type", "value", "display_order"
        };
    }

    [Serializable]
    public class SheetData : ManagerData
    {
        public const string IdPrefix = "sheet";

        public string name = "";
        public float position_x;
        public float position_y;
        public int sheet_number;

        /// <summary>
        /// The four map fields start false or 0. In CsvColumns, sheet_number comes after map_y
        /// rather than after position_y, where it is declared.
        /// </summary>
        public bool map_placed;
        public float map_x;
        public float map_y;
        public bool map_dismissed;

        public SheetData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "name", "position_x", "position_y", "map_placed", "map_x", "map_y", "sheet_number", "map_dismissed"
        };
    }

    /// <summary>
    /// Declares no IdPrefix, unlike every other manager row type here.
    /// </summary>
    [Serializable]
    public class ElementPositionData : ManagerData
    {
        public string type = "";
        public string sheet_id = "";
        public float position_x, position_y;
        public string outgoing_connections = "";
        public string stencil_name = "";
        public string paired_turn_id = "";
        public string fork_id = "";
        public string branch_id = "";
        public float writer_x, page_loc;
        /// <summary>
        /// writer_y starts as NaN, while writer_x and page_loc start at 0. NaN compares unequal to
        /// everything, itself included, so a test for it needs float.IsNaN rather than ==.
        /// </summary>
        public float writer_y = float.NaN;
        public bool suspended;
        public float card_height;
        public bool parked;
        public string anchor_id = "";
        public float anchor_t;

        public ElementPositionData() { }

        /// <summary>
        /// branch_id is listed after writer_y, even though it is declared before writer_x.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "type", "sheet_id", "position_x", "position_y",
            "outgoing_connections", "stencil_name", "paired_turn_id", "fork_id",
            "writer_x", "page_loc", "writer_y", "branch_id", "suspended",
            "card_height", "parked", "anchor_id", "anchor_t"
        };
    }

    [Serializable]
    public class ProjectCreditsData : ManagerData
    {
        public const string IdPrefix = "cr";

        public int version_number;
        public string release_date = "";
        public string creators = "";
        public string story_id = "";

        public ProjectCreditsData() { }

        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "version_number", "release_date", "creators", "story_id"
        };
    }

    /// <summary>
    /// One row per chapter (ids "ch_N"). The language fields hold canonical names ("English")
    /// once LanguageMigrator has run; supported_languages is a ';' list. They are fields, not
    /// properties, because LanguageMigrator rewrites them by ref.
    /// </summary>
    [Serializable]
    public class ChapterConfigData : ManagerData
    {
        public const string IdPrefix = "ch";

        public string name = "";
        public string start_element_id = "";
        /// <summary>
        /// LanguageMigrator rewrites this list and the three language fields below by ref. It may
        /// drop whitespace around a value or around each list part.
        /// </summary>
        public string supported_languages = "";
        public string default_language = "";
        public string selected_language = "";
        public string source_language = "";
        public string series_name = "";
        public string export_root = "";
        public string last_sheet_id = "";
        /// <summary>A TimelineDirection name; empty reads as left to right.</summary>
        public string timeline_direction = "";

        public ChapterConfigData() { }

        /// <summary>
        /// Here the column order matches the declaration order, with id and active first.
        /// </summary>
        public static readonly string[] CsvColumns = new[]
        {
            "id", "active", "name", "start_element_id", "supported_languages", "default_language",
            "selected_language", "source_language", "series_name", "export_root", "last_sheet_id",
            "timeline_direction"
        };
    }
}
