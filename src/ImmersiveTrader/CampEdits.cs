/*
 * Stores per-slot edits of camp buildings as base64 text of gzip-compressed JSON snapshots, kept
 * as lines in the camp config file, and turns them back into blueprints. Encode and Decode both
 * call Validate, so every snapshot that is written or read passes the same limits. For builds a
 * cache on first use, loading the embedded defaults first and then the config file. It swaps the
 * edited pieces into the original blueprint. Save checks the submitted snapshots against the
 * current config and a revision hash, rewrites the file with a backup, and then clears the cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using UnityEngine;
namespace ImmersiveTrader;
internal static class CampEdits
{
    /// <summary>
    /// One limit of 8 MiB (8,388,608) applies to the base64 input length, the raw JSON bytes and
    /// the decompressed size.
    /// </summary>
    internal const int MaxText = 8 * 1024 * 1024;
    /// <summary>
    /// Allows only letters, digits, underscore, dot and hyphen, 1 to 128 characters, and applies to
    /// sources, prefabs, seats and the id given to Save.
    /// </summary>
    private static readonly Regex SafeName = new("^[a-zA-Z0-9_.-]{1,128}$");
    /// <summary>
    /// Null means not loaded yet; Reload sets it back to null, so the next call to For rebuilds it.
    /// </summary>
    private static Dictionary<string, Snapshot> _loaded;
    /// <summary>
    /// The id is lowercased, so lookups ignore its case; for example ("Camp_A", 3) becomes
    /// "camp_a:3".
    /// </summary>
    private static string Key(string id, int slot) => $"{id.ToLowerInvariant()}:{slot}";
    internal static void Reload() => _loaded = null;
    /// <summary>
    /// Hashes the whole config text; Save compares this hash with the value captured when editing
    /// began.
    /// </summary>
    internal static string Revision()
    {
        using var sha = SHA256.Create();
        return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(File.ReadAllText(CampBlueprintConfig.FilePath))));
    }
    internal sealed class Snapshot { public int Slot; public int Version = 1; public string Source = ""; public List<SavedPiece> Pieces = new(); }
    internal sealed class SavedPiece { public string Prefab = ""; public string Seat = ""; public float[] Position = Array.Empty<float>(); public float[] Rotation = Array.Empty<float>(); public float[] Scale = Array.Empty<float>(); }
    internal static string Encode(Snapshot snapshot)
    {
        Validate(snapshot);
        var raw = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(snapshot));
        if (raw.Length > MaxText) throw new InvalidDataException("Camp snapshot is too large.");
        using var ms = new MemoryStream();
        // The gzip stream is left open and disposed in its own block, so its final block is
        // flushed before ms.ToArray reads it.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(raw, 0, raw.Length);
        return Convert.ToBase64String(ms.ToArray());
    }
    internal static Snapshot Decode(string value)
    {
        if (value.Length > MaxText) throw new InvalidDataException("Camp snapshot is too large.");
        using var input = new GZipStream(new MemoryStream(Convert.FromBase64String(value)), CompressionMode.Decompress);
        using var output = new MemoryStream(); var chunk = new byte[8192]; int count;
        while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            // The check runs before each chunk is written, so an oversized expansion stops at the
            // limit rather than after it has fully expanded.
            if (output.Length + count > MaxText) throw new InvalidDataException("Expanded camp snapshot is too large.");
            output.Write(chunk, 0, count);
        }
        // JSON cannot choose types and nesting stops at depth 12; a null result, such as the text
        // "null", is rejected.
        var result = JsonConvert.DeserializeObject<Snapshot>(Encoding.UTF8.GetString(output.ToArray()), new JsonSerializerSettings { MaxDepth = 12, TypeNameHandling = TypeNameHandling.None }) ?? throw new InvalidDataException("Empty snapshot.");
        Validate(result); return result;
    }
    internal static void Validate(Snapshot snapshot)
    {
        // Requires exactly count values, each finite and within plus or minus the limit.
        bool Numbers(float[] values, int count, float limit) => values != null && values.Length == count && values.All(v => !float.IsNaN(v) && !float.IsInfinity(v) && Mathf.Abs(v) <= limit);
        // Only version 1, slots 0 to 63 and at most 20000 pieces are accepted.
        if (snapshot.Version != 1 || snapshot.Slot < 0 || snapshot.Slot >= 64 || snapshot.Source == null || !SafeName.IsMatch(snapshot.Source) || snapshot.Pieces == null || snapshot.Pieces.Count > 20000) throw new InvalidDataException("Unsupported camp snapshot.");
        // The seat may be empty, and the scale must be strictly positive. The rotation's squared
        // length must lie in [0.9, 1.1]; (0,0,0,1) gives 1.
        foreach (var p in snapshot.Pieces) if (p == null || p.Prefab == null || !SafeName.IsMatch(p.Prefab) || p.Seat == null || p.Seat.Length > 0 && !SafeName.IsMatch(p.Seat) || !Numbers(p.Position, 3, 20000) || !Numbers(p.Rotation, 4, 1.01f) || p.Rotation.Sum(v => v * v) < .9f || p.Rotation.Sum(v => v * v) > 1.1f || !Numbers(p.Scale, 3, 100) || p.Scale.Any(v => v <= 0)) throw new InvalidDataException("Invalid camp piece transform or prefab.");
    }
    internal static BlueprintLibrary.Blueprint For(string id, int slot, string source, BlueprintLibrary.Blueprint original)
    {
        if (_loaded == null)
        {
            _loaded = new();
            // The file is read after the embedded resource, so file entries with the same key
            // replace the defaults.
            using (var packed = Packed.Open(typeof(CampEdits).Assembly, "ImmersiveTrader.CampEdits.Default.txt")) if (packed != null) using (var r = new StreamReader(packed)) LoadLines(r.ReadToEnd().Split('\n'));
            if (File.Exists(CampBlueprintConfig.FilePath)) LoadLines(File.ReadAllLines(CampBlueprintConfig.FilePath));
        }
        if (!_loaded.TryGetValue(Key(id, slot), out var snapshot)) return null;
        // Returning null here makes the caller keep the original building.
        if (!source.Equals(snapshot.Source, StringComparison.OrdinalIgnoreCase)) { Plugin.Log.LogWarning($"Camp edit {id}/{slot} targets {snapshot.Source}, not {source}; original building used."); return null; }
        // Rotations are normalized because validation allows about 10% drift in length.
        var pieces = snapshot.Pieces.Select(p => new BlueprintLibrary.Piece(p.Prefab, Quaternion.Normalize(new(p.Rotation[0], p.Rotation[1], p.Rotation[2], p.Rotation[3])), new(p.Position[0], p.Position[1], p.Position[2]), new(p.Scale[0], p.Scale[1], p.Scale[2])) { SeatPrefab = p.Seat }).ToList();
        // Copies every other setting of the original and changes only Name and Pieces.
        return original with { Name = $"edited_{id}_{slot}", Pieces = pieces };
    }
    private static void LoadLines(IEnumerable<string> lines)
    {
        foreach (var line in lines)
        {
            var p = line.Split(';').Select(x => x.Trim()).ToArray();
            // Lines need the form "edit ; id ; slot ; data"; base64 data contains no ';'.
            if (p.Length != 4 || !p[0].Equals("edit", StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                // Bad lines are logged and skipped, and a later line with the same key overwrites
                // an earlier one.
                var snapshot = Decode(p[3]); if (!int.TryParse(p[2], out var slot) || slot != snapshot.Slot) throw new InvalidDataException("Slot mismatch."); _loaded[Key(p[1], slot)] = snapshot;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Camp edit ignored: " + ex.Message); }
        }
    }
    internal static string Save(string id, string expectedRevision, IReadOnlyList<string> encoded)
    {
        CampBlueprintConfig.Reload();
        var buildings = CampBlueprintConfig.For(id).ToList();
        // Requires exactly one snapshot per configured building.
        if (!SafeName.IsMatch(id) || buildings.Count == 0 || encoded.Count != buildings.Count || encoded.Count > 64) throw new InvalidDataException("Camp building count changed; cancel and start editing again.");
        if (Revision() != expectedRevision) throw new InvalidOperationException("Camp config changed since editing began; cancel and start again.");
        var seen = new HashSet<int>(); var entries = new List<string>();
        foreach (var raw in encoded)
        {
            var snapshot = Decode(raw);
            // With the counts equal, slots that are in range and unique mean each building gets
            // exactly one snapshot.
            if (snapshot.Slot >= buildings.Count || !seen.Add(snapshot.Slot) || !snapshot.Source.Equals(buildings[snapshot.Slot].Blueprint, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Camp blueprint changed; cancel and start again.");
            entries.Add($"edit ; {id} ; {snapshot.Slot} ; {raw}");
        }
        // Removes every edit line for this id, whatever its slot, before adding the new entries.
        var lines = File.ReadAllLines(CampBlueprintConfig.FilePath).Where(line => { var p = line.Split(';'); return !(p.Length >= 2 && p[0].Trim().Equals("edit", StringComparison.OrdinalIgnoreCase) && p[1].Trim().Equals(id, StringComparison.OrdinalIgnoreCase)); }).Concat(entries).ToArray();
        var path = CampBlueprintConfig.FilePath; var temp = $"{path}.{Guid.NewGuid():N}.tmp"; var backup = $"{path}.pre-edit-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}.bak";
        // File.Replace moves the temp file into place and keeps the previous file as the backup;
        // if it fails, finally deletes the leftover temp file.
        try { File.WriteAllLines(temp, lines, new UTF8Encoding(false)); File.Replace(temp, path, backup); } finally { if (File.Exists(temp)) File.Delete(temp); }
        CampBlueprintConfig.UpdateMirror(); Reload(); return backup;
    }
}
