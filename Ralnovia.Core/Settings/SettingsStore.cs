/*
 * Keeps settings as one JSON object in memory, guarded by a single lock. Load replaces that object
 * from disk only when the file parses as an object carrying the expected schema version; otherwise
 * it records LoadProblem and starts empty. Each typed read returns the fallback when the key is
 * missing or holds the wrong JSON kind. Each write changes the object under the lock, rewrites the
 * whole file through Persist, then raises Changed. Until Load runs, every read returns its
 * fallback.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralnovia.Core.Settings;

public sealed class SettingsStore
{
    public const int SchemaVersion = 1;
    private const string SchemaKey = "schemaVersion";
    /// <summary>
    /// Relaxed escaping writes non-ASCII and HTML-sensitive characters as they are, so text in
    /// other scripts stays readable in the file.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly string _path;
    private readonly Action<string>? _afterWrite;
    private readonly object _gate = new();
    private JsonObject _root = new();

    public SettingsStore(string path, Action<string>? afterWrite = null)
    {
        _path = path;
        _afterWrite = afterWrite;
    }

    public event Action? Changed;

    public string? LoadProblem { get; private set; }

    public void Load()
    {
        lock (_gate)
        {
            LoadProblem = null;
            // Resetting before the file checks means a missing or rejected file leaves defaults
            // rather than values from an earlier load.
            _root = new JsonObject();
            if (!File.Exists(_path)) return;
            try
            {
                if (JsonNode.Parse(File.ReadAllText(_path)) is JsonObject root)
                {
                    if (root[SchemaKey] is JsonValue schema
                        && schema.TryGetValue<int>(out var version)
                        && version == SchemaVersion)
                    {
                        _root = root;
                        return;
                    }
                    // The whole object is discarded here, so the next Persist overwrites the file
                    // with only the keys written after this point.
                    LoadProblem = "settings.json has a missing or unknown schemaVersion; starting from defaults";
                    return;
                }
                LoadProblem = "settings.json is not a JSON object; starting from defaults";
            }
            catch (JsonException error)
            {
                LoadProblem = $"settings.json could not be parsed ({error.Message}); starting from defaults";
            }
            catch (IOException error)
            {
                LoadProblem = $"settings.json could not be read ({error.Message}); starting from defaults";
            }
        }
    }

    public bool ReadBool(string key, bool fallback)
    {
        lock (_gate)
            return _root[key] is JsonValue v && v.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? v.GetValue<bool>() : fallback;
    }

    public string ReadString(string key, string fallback)
    {
        lock (_gate)
            return _root[key] is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : fallback;
    }

    /// <summary>
    /// A number that does not fit an int, such as 3.5, yields the fallback instead of being
    /// clamped. A fitting number is clamped: 150 with max 100 returns 100.
    /// </summary>
    public int ReadInt(string key, int fallback, int min, int max)
    {
        lock (_gate)
            return _root[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<int>(out var value)
                ? Math.Clamp(value, min, max) : fallback;
    }

    public double ReadDouble(string key, double fallback, double min, double max)
    {
        lock (_gate)
            return _root[key] is JsonValue v && v.GetValueKind() == JsonValueKind.Number && v.TryGetValue<double>(out var value)
                ? Math.Clamp(value, min, max) : fallback;
    }

    public IReadOnlyList<string> ReadStringList(string key)
    {
        lock (_gate)
        {
            var result = new List<string>();
            if (_root[key] is JsonArray array)
            {
                foreach (var item in array)
                {
                    if (item is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.String)
                        result.Add(value.GetValue<string>());
                }
            }
            return result;
        }
    }

    public IReadOnlyDictionary<string, string> ReadStringMap(string key)
    {
        lock (_gate)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            if (_root[key] is JsonObject map)
            {
                foreach (var property in map)
                {
                    // Nulls, numbers and nested structures are skipped
                    if (property.Value is JsonValue value && value.GetValueKind() == JsonValueKind.String)
                        result[property.Key] = value.GetValue<string>();
                }
            }
            return result;
        }
    }

    public void Write<T>(string key, T value, T defaultValue)
    {
        lock (_gate)
        {
            // A value equal to its default removes the key, so the file holds only overrides. The
            // file is rewritten even when nothing changed.
            if (EqualityComparer<T>.Default.Equals(value, defaultValue)) _root.Remove(key);
            else _root[key] = JsonValue.Create(value);
            Persist();
        }
        // Changed is raised after the lock is released, so handlers run without holding the gate.
        Changed?.Invoke();
    }

    public void Reset(IEnumerable<string> keys)
    {
        // Clears every given key back to its compiled default in one write;
        // the schema marker is always written again
        var changed = false;
        lock (_gate)
        {
            // changed turns true only if at least one key was present. Otherwise nothing is
            // written and no event fires.
            foreach (var key in keys) changed |= _root.Remove(key);
            if (changed) Persist();
        }
        if (changed) Changed?.Invoke();
    }

    public void WriteStringList(string key, IReadOnlyList<string> values)
    {
        lock (_gate)
        {
            // An empty list removes the key; ReadStringList returns an empty list for a missing
            // key, so both states read the same.
            if (values.Count == 0) _root.Remove(key);
            else { var array = new JsonArray(); foreach (var value in values) array.Add(JsonValue.Create(value)); _root[key] = array; }
            Persist();
        }
        Changed?.Invoke();
    }

    private void Persist()
    {
        // Stamping the version on every write makes a file rejected by Load loadable again after
        // the next write.
        _root[SchemaKey] = SchemaVersion;
        var json = _root.ToJsonString(WriteOptions) + "\n";
        // The data is written to a uniquely named file, and File.Move with overwrite then replaces
        // the target in one step. A reader sees either the old file or the new one, never a
        // partial write.
        var temporary = _path + ".tmp-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllBytes(temporary, new System.Text.UTF8Encoding(false).GetBytes(json));
        File.Move(temporary, _path, true);
        // afterWrite runs while the lock is still held and receives the settings path.
        _afterWrite?.Invoke(_path);
    }
}
