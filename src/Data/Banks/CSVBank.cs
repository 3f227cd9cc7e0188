using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
namespace MiroRo.Data.Banks
{
    /// <summary>
    /// Generic CSV bank that loads/saves data from a CSV file.
    /// </summary>
    public class CSVBank<T> : IUndoableBank where T : IBankData, new()
    {
        private string _filePath;
        private string _idPrefix;
        private string[] _columns;
        /// <summary>
        /// Set by every change and cleared only by a successful load or save; a save that fails
        /// leaves it set.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Set while the file stands on disk but its last read failed; Save leaves such a file as
        /// it is, since writing the bank would replace rows it never read.
        /// </summary>
        private bool _unread;

        public event Action OnBankChanged;
        public event Action<string> OnEntryChanged; // Entry ID

        public string FilePath => _filePath;
        /// <summary>
        /// Null when no file path was given; otherwise the file name without its extension.
        /// </summary>
        public string UndoName => string.IsNullOrEmpty(_filePath) ? null : Path.GetFileNameWithoutExtension(_filePath);
        public bool IsDirty => _isDirty;
        public int Count => _entries.Count;
        public int ActiveCount => _entries.Values.Count(e => e.Active);

        /// <summary>
        /// Keyed by Id; a duplicate id when loading means the later row replaces the earlier one.
        /// </summary>
        private Dictionary<string, T> _entries = new Dictionary<string, T>();
        /// <summary>
        /// Always one more than the highest numeric suffix seen for this prefix, so ids made by
        /// GenerateId do not collide with ones loaded from disk.
        /// </summary>
        private int _nextIdNumber = 1;

        public CSVBank(string filePath, string idPrefix, string[] columns)
        {
            _filePath = filePath;
            _idPrefix = idPrefix;
            _columns = columns;
        }

        #region Loading

        public void Load()
        {
            // A missing file starts the bank empty and writes a file holding only the header right
            // away.
            if (!File.Exists(_filePath))
            {
                _entries.Clear();
                _nextIdNumber = 1;
                _unread = false;
                SaveHeaders();
                return;
            }

            try
            {
                // When the read throws, the entries already in memory are left as they were.
                LoadFromText(File.ReadAllText(_filePath));
                _unread = false;
            }
            catch (Exception e)
            {
                _unread = true;
                Debug.LogError($"[CSVBank] Error loading {_filePath}: {e.Message}");
            }
        }

        /// <summary>
        /// Parse CSV content from a string instead of disk — used by split-file rebuilds,
        /// which reconstruct the byte stream of a private file for serialization-layer parsing
        /// without ever writing the reconstructed bytes to the real path.
        /// </summary>
        public void LoadFromText(string text)
        {
            // Entries are cleared first, so a parse error partway through leaves only the rows
            // read before it.
            _entries.Clear();
            _nextIdNumber = 1;

            if (string.IsNullOrEmpty(text))
            {
                _isDirty = false;
                return;
            }

            try
            {
                // Records are split outside quotes only, so a quoted value holding a newline,
                // which EscapeCsvValue writes for multi-line text, stays one row.
                string[] lines = SplitRecords(text);
                if (lines.Length == 0)
                {
                    _isDirty = false;
                    return;
                }

                // Parse header
                string[] headers = ParseCsvLine(lines[0]);
                var columnIndices = new Dictionary<string, int>();
                for (int i = 0; i < headers.Length; i++)
                {
                    // Headers are trimmed here, but data values are trimmed later in ParseEntry.
                    columnIndices[headers[i].Trim()] = i;
                }

                // Parse entries — isolate malformed rows so one bad row doesn't blank the bank
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i]))
                        continue;

                    try
                    {
                        string[] values = ParseCsvLine(lines[i]);
                        T entry = ParseEntry(values, columnIndices);
                        // Rows with an empty id are dropped without any log message.
                        if (entry != null && !string.IsNullOrEmpty(entry.Id))
                        {
                            _entries[entry.Id] = entry;
                            UpdateNextIdNumber(entry.Id);
                        }
                    }
                    catch (Exception rowEx)
                    {
                        Debug.LogWarning($"[CSVBank] Skipping malformed row {i + 1} in {Path.GetFileName(_filePath)}: {rowEx.Message}");
                    }
                }

                // Not reached when parsing fails, so _isDirty keeps the value it had before.
                _isDirty = false;
            }
            catch (Exception e)
            {
                Debug.LogError($"[CSVBank] Error parsing text for {Path.GetFileName(_filePath)}: {e.Message}");
            }
        }

        /// <summary>
        /// Public method to reload from disk (for external calls)
        /// </summary>
        public void Reload()
        {
            // Reload discards all unsaved changes in memory.
            Load();
            OnBankChanged?.Invoke();
        }

        #endregion

        #region Saving

        public void Save()
        {
            if (_unread)
            {
                // Left dirty, so the story still counts as unsaved.
                Debug.LogError($"[CSVBank] Not saving {Path.GetFileName(_filePath)}: its rows could not be read, and writing it would lose them");
                return;
            }
            string tempPath = null;
            try
            {
                StringBuilder sb = new StringBuilder();

                // Header
                sb.AppendLine(string.Join(",", _columns));

                // Data rows
                foreach (T entry in _entries.Values.OrderBy(e => e.Id))
                {
                    sb.AppendLine(SerializeEntry(entry));
                }

                // Ensure directory exists
                string dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Atomic write: write to temp, then replace — so a failed write
                // (e.g. file locked) never truncates the original CSV.
                tempPath = _filePath + ".tmp";
                try
                {
                    File.WriteAllText(tempPath, sb.ToString());
                    // There is a short window after the delete and before the move when the file
                    // does not exist.
                    if (File.Exists(_filePath))
                        File.Delete(_filePath);
                    File.Move(tempPath, _filePath);
                }
                catch (IOException lockEx)
                {
                    // File locked by external process — retry once after a brief delay
                    Debug.LogWarning($"[CSVBank] File locked, retrying save for {Path.GetFileName(_filePath)}: {lockEx.Message}");
                    // This blocks the calling thread, in Update the main thread, for 100 ms.
                    System.Threading.Thread.Sleep(100);
                    try
                    {
                        File.WriteAllText(tempPath, sb.ToString());
                        if (File.Exists(_filePath))
                            File.Delete(_filePath);
                        File.Move(tempPath, _filePath);
                    }
                    catch (IOException retryEx)
                    {
                        Debug.LogError($"[CSVBank] Save failed after retry for {Path.GetFileName(_filePath)} (file may still be locked): {retryEx.Message}");
                        // A failed retry returns early, leaving the .tmp file on disk and _isDirty
                        // unchanged.
                        return; // Keep _isDirty = true so the caller retries later
                    }
                }

                // Exceptions other than IOException go to the outer catch and also leave _isDirty
                // set.
                _isDirty = false;
                Debug.Log($"[CSVBank] Saved {_entries.Count} entries to {Path.GetFileName(_filePath)}");
            }
            catch (Exception e)
            {
                Debug.LogError($"[CSVBank] Error saving {_filePath}: {e.Message}");
            }
        }

        /// <summary>
        /// Serialize the current bank into a byte[] of CSV text, without touching disk.
        /// </summary>
        public byte[] SaveToBytes()
        {
            StringBuilder sb = new StringBuilder();

            // Header
            sb.AppendLine(string.Join(",", _columns));

            // Data rows
            foreach (T entry in _entries.Values.OrderBy(e => e.Id))
            {
                sb.AppendLine(SerializeEntry(entry));
            }

            // UTF8.GetBytes does not add a byte-order mark, unlike File.WriteAllText's defaults,
            // which also write none.
            return Encoding.UTF8.GetBytes(sb.ToString());
        }

        private void SaveHeaders()
        {
            try
            {
                string dir = Path.GetDirectoryName(_filePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Atomic write, same as Save() — a locked file here must not
                // truncate the CSV either.
                string tempPath = _filePath + ".tmp";
                // The header line ends in "\n" here, while Save uses AppendLine, so its line
                // endings follow the platform.
                File.WriteAllText(tempPath, string.Join(",", _columns) + "\n");
                if (File.Exists(_filePath))
                    File.Delete(_filePath);
                File.Move(tempPath, _filePath);
            }
            catch (Exception e)
            {
                Debug.LogError($"[CSVBank] Error creating {_filePath}: {e.Message}");
            }
        }

        #endregion

        #region CRUD Operations

        /// <summary>
        /// Get an entry by ID
        /// </summary>
        public T Get(string id)
        {
            // A null id makes TryGetValue throw.
            return _entries.TryGetValue(id, out T entry) ? entry : default;
        }

        /// <summary>
        /// Get all entries
        /// </summary>
        public IEnumerable<T> GetAll()
        {
            // This is the live collection of values; changing the bank while enumerating it
            // throws.
            return _entries.Values;
        }

        /// <summary>
        /// Get all active entries
        /// </summary>
        public IEnumerable<T> GetActive()
        {
            return _entries.Values.Where(e => e.Active);
        }

        /// <summary>
        /// Create a new entry with auto-generated ID
        /// </summary>
        public T Create()
        {
            T entry = new T();
            // The id counter only moves forward, so ids freed up by deactivation are never given
            // out again.
            entry.Id = GenerateId();
            entry.Active = true;

            _entries[entry.Id] = entry;
            _isDirty = true;
            OnBankChanged?.Invoke();

            return entry;
        }

        /// <summary>
        /// Create a new entry with a specific ID (used when ID is known or reserved)
        /// </summary>
        public T CreateWithId(string id)
        {
            if (_entries.ContainsKey(id))
            {
                // An existing id returns the entry already stored, unchanged and even if it is
                // inactive, and no event is raised.
                return _entries[id];
            }

            T entry = new T();
            entry.Id = id;
            entry.Active = true;

            _entries[entry.Id] = entry;
            UpdateNextIdNumber(id);
            _isDirty = true;
            OnBankChanged?.Invoke();

            return entry;
        }

        /// <summary>
        /// Update an existing entry
        /// </summary>
        public void Update(T entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Id))
                return;

            // Any entry with a non-empty id is stored, so Update can also add an entry that did
            // not exist before; it raises OnEntryChanged rather than OnBankChanged.
            _entries[entry.Id] = entry;
            _isDirty = true;
            OnEntryChanged?.Invoke(entry.Id);
        }

        /// <summary>
        /// Deactivate an entry (soft delete)
        /// </summary>
        public void Deactivate(string id)
        {
            if (_entries.TryGetValue(id, out T entry))
            {
                // Making no change leaves the bank clean and raises no event.
                if (!entry.Active) return;

                entry.Active = false;
                _isDirty = true;
                OnEntryChanged?.Invoke(id);
            }
        }

        /// <summary>
        /// Reactivate an entry
        /// </summary>
        public void Reactivate(string id)
        {
            if (_entries.TryGetValue(id, out T entry))
            {
                if (entry.Active) return;

                entry.Active = true;
                _isDirty = true;
                OnEntryChanged?.Invoke(id);
            }
        }

        /// <summary>
        /// Check if an entry exists
        /// </summary>
        public bool Contains(string id)
        {
            return _entries.ContainsKey(id);
        }

        /// <summary>
        /// Mark the bank as dirty (needs saving)
        /// </summary>
        public void MarkDirty()
        {
            _isDirty = true;
        }

        #endregion

        #region Helpers

        private string GenerateId()
        {
            string id = $"{_idPrefix}_{_nextIdNumber}";
            _nextIdNumber++;
            return id;
        }

        private void UpdateNextIdNumber(string id)
        {
            if (string.IsNullOrEmpty(id)) return;

            // Extract number from ID like "p_123"
            string prefix = _idPrefix + "_";
            if (id.StartsWith(prefix))
            {
                string numPart = id.Substring(prefix.Length);
                // Only a suffix that is purely numeric moves the counter forward; "p_12a" or ids
                // with another prefix have no effect.
                if (int.TryParse(numPart, out int num) && num >= _nextIdNumber)
                {
                    _nextIdNumber = num + 1;
                }
            }
        }

        /// <summary>
        /// Splits CSV text into records at line breaks that are not inside a quoted value. Quotes
        /// are kept, for ParseCsvLine to read; "" inside quotes toggles twice and so stays inside.
        /// </summary>
        private static string[] SplitRecords(string text)
        {
            var records = new List<string>();
            var current = new StringBuilder();
            bool inQuotes = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') inQuotes = !inQuotes;
                if (!inQuotes && (c == '\n' || c == '\r'))
                {
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    records.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                current.Append(c);
            }
            records.Add(current.ToString());
            return records.ToArray();
        }

        private string[] ParseCsvLine(string line)
        {
            var result = new List<string>();
            bool inQuotes = false;
            var current = new StringBuilder();

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];

                if (c == '"')
                {
                    // Inside quotes, "" becomes a single quote character; outside quotes, each
                    // quote just switches the mode.
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                    {
                        // Escaped quote
                        current.Append('"');
                        i++;
                    }
                    else
                    {
                        // Quote characters are never added to the value; a quote in the middle of
                        // a field switches quoting on with no error.
                        inQuotes = !inQuotes;
                    }
                }
                else if (c == ',' && !inQuotes)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(c);
                }
            }

            // The last field is always added, so an empty line gives one empty value and "a,"
            // gives two.
            result.Add(current.ToString());
            return result.ToArray();
        }

        private string EscapeCsvValue(string value)
        {
            // Null and empty values are both written as an empty cell, so they cannot be told
            // apart when read back.
            if (string.IsNullOrEmpty(value))
                return "";

            // Quote if contains comma, quote, or newline
            if (value.Contains(",") || value.Contains("\"") || value.Contains("\n") || value.Contains("\r"))
            {
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            }

            return value;
        }

        private T ParseEntry(string[] values, Dictionary<string, int> columnIndices)
        {
            try
            {
                T entry = new T();

                // Use reflection to set properties based on column names
                Type type = typeof(T);

                foreach (string column in _columns)
                {
                    // Columns missing from the file's header, or rows that are too short, leave
                    // the field at its default.
                    if (!columnIndices.TryGetValue(column, out int index) || index >= values.Length)
                        continue;

                    // Trimming removes leading and trailing spaces from text, even inside quoted
                    // values.
                    string value = values[index].Trim();

                    // Find property or field
                    var prop = type.GetProperty(column, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    var field = type.GetField(column, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                    // A property takes priority over a field with the same name, and a read-only
                    // property is skipped.
                    if (prop != null && prop.CanWrite)
                    {
                        var convertedValue = ConvertValue(value, prop.PropertyType);
                        prop.SetValue(entry, convertedValue);
                    }
                    else if (field != null)
                    {
                        var convertedValue = ConvertValue(value, field.FieldType);
                        field.SetValue(entry, convertedValue);
                    }
                }

                return entry;
            }
            catch (Exception e)
            {
                Debug.LogError($"[CSVBank] Error parsing entry: {e.Message}");
                return default;
            }
        }

        private string SerializeEntry(T entry)
        {
            Type type = typeof(T);
            var values = new List<string>();

            foreach (string column in _columns)
            {
                object value = null;

                var prop = type.GetProperty(column, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                var field = type.GetField(column, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

                if (prop != null && prop.CanRead)
                {
                    value = prop.GetValue(entry);
                }
                else if (field != null)
                {
                    value = field.GetValue(entry);
                }

                string stringValue = SerializeValue(value);
                values.Add(EscapeCsvValue(stringValue));
            }

            return string.Join(",", values);
        }

        private object ConvertValue(string value, Type targetType)
        {
            if (string.IsNullOrEmpty(value))
            {
                // Return default for type
                if (targetType == typeof(string)) return "";
                if (targetType == typeof(bool)) return false;
                if (targetType == typeof(int)) return 0;
                if (targetType == typeof(float)) return 0f;
                if (targetType.IsEnum) return Enum.GetValues(targetType).GetValue(0);
                return null;
            }

            if (targetType == typeof(string)) return value;
            if (targetType == typeof(bool)) return value.ToLower() == "true" || value == "1";
            // Values that cannot be parsed turn into 0 without any message.
            if (targetType == typeof(int)) return int.TryParse(value, out int i) ? i : 0;
            // Floats are written in the invariant culture so a shared story reads the same on
            // every machine; files written before that may use the machine's own decimal mark.
            if (targetType == typeof(float)) return float.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float f)
                || float.TryParse(value, out f) ? f : 0f;
            if (targetType.IsEnum)
            {
                try
                {
                    // The enum value is parsed ignoring case; an unknown name falls back to the
                    // first declared value.
                    return Enum.Parse(targetType, value, true);
                }
                catch
                {
                    return Enum.GetValues(targetType).GetValue(0);
                }
            }

            // Any other target type gets the raw string, so SetValue throws for types that do not
            // match, and the row is lost.
            return value;
        }

        private string SerializeValue(object value)
        {
            if (value == null) return "";
            if (value is bool b) return b ? "true" : "false";
            if (value is Enum e) return e.ToString();
            // Numbers are written in the invariant culture ("1.5" everywhere).
            if (value is IFormattable f) return f.ToString(null, System.Globalization.CultureInfo.InvariantCulture);
            return value.ToString();
        }

        #endregion
    }
}
