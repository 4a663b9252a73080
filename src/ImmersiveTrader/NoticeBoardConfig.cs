/*
 * Reads the per-biome notice board layout from ImmersiveTrader-boards.cfg in the BepInEx config
 * folder, and writes the built-in template there first when the file is missing or lacks the
 * current format marker. Every accessor calls Load, which parses the file once and caches the
 * result until Reload clears the biome table. Parse walks the lines and switches section at each
 * [Name] header. The Placement section overwrites the offset, notes area and header fields, while
 * any other section collects lower values and Part records keyed by the normalized biome name. If
 * reading fails, the built-in template is parsed instead, so a failed read still yields the
 * default boards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace ImmersiveTrader
{
    /// <summary>
    /// The trader board is a small block of wooden parts that are built from ordinary
    /// vanilla prefabs, one block per biome, so it follows the theme of the land.
    ///
    /// ImmersiveTrader-boards.cfg
    ///
    ///   [Plains]
    ///   wood_log_fence_half ; -1.75 ; 0   ; 0     ; 0 ; 0.7mx1x1.2m
    ///   wood_log_fence_half ;  1.75 ; 0   ; 0     ; 0 ; 0.7mx1x1.2m
    ///   iron_beam           ;  0    ; 3.2 ; 0.08  ; 0 ; 1
    ///
    ///   [Placement]
    ///   offset ; -0.5 ; 0 ; 3.6 ; 180
    ///   notes  ; 0 ; 2.05 ; 3.1 ; 2.0
    ///   header ; 0 ; 4.13 ; Board
    ///
    /// One line per part: "prefab ; x ; y ; z ; rotY ; scale". The prefab part is a
    /// prefab name, or several separated by | (the first one this game knows is used).
    /// x/z place the centre, y puts the bottom of the part on that height. The scale
    /// part is 1.2 (the whole part) or 1x1.35x1 (its width, height and depth); a value
    /// ending in m is a size in metres.
    /// </summary>
    internal static class NoticeBoardConfig
    {
        /// <summary>Version this revision writes into a generated template. When the
        /// file's marker is different the file is moved aside and the template
        /// regenerated.</summary>
        internal const int FormatVersion = 9;
        /// <summary>
        /// A current file must contain this text. The template writes the same line, so a freshly
        /// generated file passes the check in Load. The test is a plain substring match anywhere in
        /// the file.
        /// </summary>
        private static readonly string FormatMarker = "# format " + FormatVersion;

        /// <summary>
        /// Recomputed on each access. Load creates the config folder before the file is touched.
        /// </summary>
        internal static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "ImmersiveTrader-boards.cfg");

        /// <summary>Where the board sits relative to the trader (placement
        /// section of the template).</summary>
        internal static Vector3 Offset { get { Load(); return _offset; } }
        /// <summary>
        /// Yaw in degrees, taken from the fifth field of the Placement offset line and set together
        /// with Offset. It stays 180 until a valid line says otherwise.
        /// </summary>
        internal static float RotationY { get { Load(); return _rotationY; } }
        /// <summary>Where the notes (accepted contract cards) are laid out on the board.</summary>
        internal static Rect NotesArea { get { Load(); return _notes; } }
        /// <summary>
        /// Centre of the header text, from the x and y fields of the Placement header line.
        /// </summary>
        internal static Vector2 HeaderPosition { get { Load(); return _headerPosition; } }
        /// <summary>
        /// The trimmed fourth field of the header line. Fields after it are ignored and a '#' ends
        /// the line, so the text can contain neither ';' nor '#'.
        /// </summary>
        internal static string HeaderText { get { Load(); return _headerText; } }

        /// <summary>The configured parts of a biome; empty when it has none.</summary>
        internal static IReadOnlyList<Part> For(string biome)
        {
            Load();
            // The key is normalized the same way section headers are, so "Black Forest" finds
            // [BlackForest]. A missing biome returns a shared empty array rather than null, and a
            // null biome throws inside Normalize.
            return _biomes.TryGetValue(Normalize(biome), out var parts) ? parts : Array.Empty<Part>();
        }

        /// <summary>How far a whole board of a biome is put down: 0 for every biome
        /// that does not say otherwise.</summary>
        internal static float Lower(string biome)
        {
            Load();
            // Set only by a 'lower ; value' line in the biome's section; a later lower line in the
            // same section replaces an earlier one.
            return _lower.TryGetValue(Normalize(biome), out float drop) ? drop : 0f;
        }

        /// <summary>
        /// Only marks the cache stale, so the next accessor call rereads the file. The placement
        /// fields are not reset, so a Placement line removed from the file keeps the value last
        /// parsed.
        /// </summary>
        internal static void Reload() { _biomes = null; }

        /// <summary>One wooden piece of the board. Position is its centre (x and z) and
        /// the height of its bottom (y); Scale multiplies each axis (1 keeps the part
        /// as it is, 2 doubles it); Size, where an axis is non-zero, gives that axis's
        /// size in metres.</summary>
        internal sealed record Part(string Prefab, Vector3 Position, float RotationY, Vector3 Scale, Vector3 Size);

        /// <summary>
        /// Parsed parts per normalized biome name, in file order. Null means not loaded yet, and
        /// this is the flag Load tests.
        /// </summary>
        private static Dictionary<string, List<Part>> _biomes;

        /// <summary>Biome name without spaces, in invariant lower case
        /// ("Black Forest" and "blackforest" are the same).</summary>
        private static string Normalize(string biome) { return biome.Replace(" ", string.Empty).ToLowerInvariant(); }

        /// <summary>
        /// Lower values per normalized biome name. Load clears it each time, so a removed lower
        /// line falls back to 0.
        /// </summary>
        private static readonly Dictionary<string, float> _lower = new Dictionary<string, float>();

        // Defaults used when the template does not set them.
        private static Vector3 _offset = new Vector3(-0.5f, 0f, 3.6f);
        /// <summary>
        /// These defaults equal the template's Placement section, so the built-in values and a
        /// fresh file give the same layout.
        /// </summary>
        private static float _rotationY = 180f;
        /// <summary>
        /// Stored from its corner: the file's centre 0, 2.05 with size 3.1 x 2.0 becomes x = 0 -
        /// 1.55 = -1.55 and y = 2.05 - 1.0 = 1.05, which matches this default.
        /// </summary>
        private static Rect _notes = new Rect(-1.55f, 1.05f, 3.1f, 2f);
        private static Vector2 _headerPosition = new Vector2(0f, 4.13f);
        private static string _headerText = "Board";

        /// <summary>
        /// Lazy loader behind every accessor. The biome table is assigned before any file work, so
        /// after a failure the next call does not retry; the fallback parse stays until Reload.
        /// </summary>
        private static void Load()
        {
            if (_biomes != null) return;
            _biomes = new Dictionary<string, List<Part>>();
            _lower.Clear();
            try
            {
                // Ensures the config folder exists before the backup and template writes below.
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                // A file without the current marker is treated as an older layout.
                if (File.Exists(FilePath) && !File.ReadAllText(FilePath).Contains(FormatMarker))
                {
                    // An older version wrote another layout; keep it, the player may
                    // have edited it, then write the current template.
                    string backup = FilePath + ".old.bak";
                    // The backup name is fixed, so an earlier backup is overwritten. The original
                    // is deleted only after the copy succeeds, which lets the next check write a
                    // fresh template.
                    File.Copy(FilePath, backup, overwrite: true);
                    File.Delete(FilePath);
                    WorldCheck.ConfigNote($"Notice board template upgraded to format {FormatVersion}; previous file kept as {backup}.");
                }
                // Runs on first start and also right after an upgrade has deleted the old file.
                if (!File.Exists(FilePath))
                {
                    File.WriteAllText(FilePath, DefaultTemplate);
                }
                // The file is parsed from disk even when it was just written, so the file and the
                // cached values agree.
                Parse(File.ReadAllLines(FilePath));
            }
            catch (Exception ex)
            {
                // Any exception from the file work or parsing lands here, and only its message is
                // logged.
                Plugin.Log.LogError("Notice board template could not be read (" + FilePath + "): " + ex.Message);
                // Parts from a partial parse are dropped so they don't mix with the built-in
                // template. That template is then split on '\n', and Parse's Trim removes the
                // leftover '\r'.
                _biomes.Clear();
                // Give a working default so a camp still gets its board.
                Parse(DefaultTemplate.Split('\n'));
            }
        }

        /// <summary>
        /// Single pass over the lines, with the current section as its only state. Lines before the
        /// first [Section] header are ignored without a warning. A repeated section appends to the
        /// parts already collected for it.
        /// </summary>
        private static void Parse(IEnumerable<string> lines)
        {
            string biome = string.Empty;
            // 1-based count of every line, blank and comment lines included, so warnings point at
            // the line an editor shows.
            int number = 0;
            foreach (string raw in lines)
            {
                number++;
                string line = raw;
                int hash = line.IndexOf('#');
                // Everything from the first '#' on is a comment, even mid-line, so no field can
                // contain '#'.
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;
                // A header must fill the whole trimmed line. The name inside is normalized, so
                // [Black Forest] and [blackforest] share one section.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    biome = Normalize(line.Substring(1, line.Length - 2));
                    continue;
                }
                // Fields are split on ';' only, which leaves commas free to serve as decimal
                // separators in TryF.
                var p = line.Split(';');
                for (int i = 0; i < p.Length; i++) p[i] = p[i].Trim();

                // The normalized name placement is reserved: its lines set board placement, never
                // biome parts.
                if (biome == "placement")
                {
                    // Each keyword needs at least the listed fields, all parseable. Extra fields
                    // are ignored, and a later valid line of the same keyword overwrites an
                    // earlier one.
                    if (p.Length >= 5 && p[0].Equals("offset", StringComparison.OrdinalIgnoreCase) &&
                        TryF(p[1], out float ox) && TryF(p[2], out float oy) && TryF(p[3], out float oz) && TryF(p[4], out float ry))
                    {
                        _offset = new Vector3(ox, oy, oz);
                        _rotationY = ry;
                    }
                    else if (p.Length >= 5 && p[0].Equals("notes", StringComparison.OrdinalIgnoreCase) &&
                        TryF(p[1], out float nx) && TryF(p[2], out float ny) && TryF(p[3], out float nw) && TryF(p[4], out float nh) && nw > 0f && nh > 0f)
                    {
                        // Converts the centre and size to the Rect's corner form. A width or
                        // height of zero or less has already rejected the line.
                        _notes = new Rect(nx - nw * 0.5f, ny - nh * 0.5f, nw, nh);
                    }
                    else if (p.Length >= 4 && p[0].Equals("header", StringComparison.OrdinalIgnoreCase) &&
                        TryF(p[1], out float hx) && TryF(p[2], out float hy))
                    {
                        _headerPosition = new Vector2(hx, hy);
                        _headerText = p[3];
                    }
                    else
                    {
                        // Reached for unknown keywords and for known ones with too few fields or
                        // bad numbers. The line is skipped and the previous value stays.
                        Plugin.Log.LogWarning($"Notice board template line {number}: expected 'offset ; x ; y ; z ; rotY', 'notes ; x ; y ; width ; height' or 'header ; x ; y ; text'.");
                    }
                }
                else if (biome.Length != 0)
                {
                    // A lower line must have exactly two fields. With any other count it falls
                    // through to the part check below and is reported as a malformed part.
                    if (p.Length == 2 && p[0].Equals("lower", StringComparison.OrdinalIgnoreCase) && TryF(p[1], out float drop))
                    {
                        _lower[biome] = drop;
                        continue;
                    }
                    // The prefab field is not checked here and is stored as written, including any
                    // '|' alternatives. The first five fields are required and the scale is
                    // optional.
                    if (p.Length < 5 || !TryF(p[1], out float x) || !TryF(p[2], out float y) || !TryF(p[3], out float z) || !TryF(p[4], out float rot))
                    {
                        Plugin.Log.LogWarning($"Notice board template line {number}: expected 'prefab ; x ; y ; z ; rotY [; scale]'.");
                        continue;
                    }
                    // Values for a line without a scale field: factor 1 on every axis and no metre
                    // sizes.
                    Vector3 scale = Vector3.one;
                    Vector3 size = Vector3.zero;
                    // TryScale may fill some axes before it fails, so both values are reset here
                    // rather than kept.
                    if (p.Length >= 6 && !TryScale(p[5], out scale, out size))
                    {
                        Plugin.Log.LogWarning($"Notice board template line {number}: scale must be '1.2' or '1x1.35x1'; using 1.");
                        scale = Vector3.one;
                        size = Vector3.zero;
                    }
                    // A biome's list is created with its first part. A section with only a lower
                    // line gets no list, so For returns empty for it.
                    if (!_biomes.TryGetValue(biome, out var parts)) _biomes[biome] = parts = new List<Part>();
                    parts.Add(new Part(p[0], new Vector3(x, y, z), rot, scale, size));
                }
            }
        }

        /// <summary>"1.2" is one number for every axis; "1x1.35x1" gives the prefab's
        /// width, height and depth; "1x3.4mx1" sets the height to 3.4 metres.</summary>
        private static bool TryScale(string s, out Vector3 scale, out Vector3 size)
        {
            scale = Vector3.one;
            size = Vector3.zero;
            // Lower-cased first so 'X' and 'M' work like 'x' and 'm'. '*' is also accepted as an
            // axis separator.
            string[] axes = s.ToLowerInvariant().Split('x', '*');
            // A single factor scales the whole part. A single metre value such as '2m' is
            // rejected, and the caller falls back to 1.
            if (axes.Length == 1 && TryAxis(axes[0], out float one, out bool meters))
            {
                if (meters == false) { scale = new Vector3(one, one, one); return true; }
                return false;
            }
            // Exactly three axes are needed, so '1x2' or four values fail.
            if (axes.Length != 3) return false;
            for (int i = 0; i < 3; i++)
            {
                if (!TryAxis(axes[i], out float value, out bool axis)) return false;
                // Each axis is either a factor or a metre size, never both. For example,
                // '3.3mx1.1mx1' gives size (3.3, 1.1, 0) and scale (1, 1, 1); the zero marks an
                // axis with no size given.
                if (axis) size[i] = value; else scale[i] = value;
            }
            return true;
        }

        private static bool TryAxis(string s, out float value, out bool metres)
        {
            s = s.Trim();
            // The input is already lower case from TryScale, so a trailing 'm' marks metres and is
            // stripped before parsing.
            metres = s.EndsWith("m");
            if (metres) s = s.Substring(0, s.Length - 1);
            // Zero and negative values are rejected, which is what lets a size of 0 mean that no
            // size was given for that axis.
            return TryF(s, out value) && value > 0f;
        }

        private static bool TryF(string s, out float value)
        {
            // A comma becomes a dot before invariant parsing, so '0,85' and '0.85' both give 0.85.
            // NumberStyles.Float also accepts signs and exponents.
            return float.TryParse(s.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>The default template: the placement section and one board per
        /// biome. Read the details in the file.</summary>
        internal static readonly string DefaultTemplate =
"# ImmersiveTrader - notice boards next to the traders (template to paste into)\r\n" +
"# format " + FormatVersion + "\r\n" +
"#\r\n" +
"# Each [Biome] section builds the board of every trader in that biome from vanilla prefabs.\r\n" +
"# One line per part:   prefab ; x ; y ; z ; rotY ; scale\r\n" +
"#   prefab = a prefab name, or several separated by | (the first one this game knows is used)\r\n" +
"#   x, z   = where the CENTRE of the part goes (x = right, z = towards the reader), metres\r\n" +
"#   y      = where the BOTTOM of the part goes (0 = standing on the ground at that spot)\r\n" +
"#   rotY   = rotation in degrees\r\n" +
"#   scale  = 1.2 (whole part) or 1x1.35x1 (width x height x depth of the prefab);\r\n" +
"#            a value ending in m is a size in metres: 1x3.4mx1 = exactly 3.4 m tall\r\n" +
"# Bushes and small trees round a board are not listed here: they are those of the biome the board stands on.\r\n" +
"# The trader's contracts are pinned automatically onto the front of the board inside the\r\n" +
"# [Placement] notes area; the header text is written onto the part at the header point.\r\n" +
"# A camp can move its board with a board line in ImmersiveTrader-camps.cfg.\r\n" +
"# Find prefab names in the game console (F5):   it board prefabs darkwood\r\n" +
"# Apply changes: restart the game.\r\n" +
"# Lines starting with # are ignored. Decimal separator: dot or comma.\r\n" +
"\r\n" +
"[Placement]\r\n" +
"# where the board stands in every trader camp: offset ; x ; y ; z ; rotY  (relative to the trader)\r\n" +
"offset ; -0.5 ; 0 ; 3.6 ; 180\r\n" +
"# notes area on the board face: notes ; centre x ; centre y ; width ; height\r\n" +
"notes  ; 0 ; 2.05 ; 3.1 ; 2.0\r\n" +
"# carved header: header ; centre x ; centre y ; text\r\n" +
"header ; 0 ; 4.13 ; Board\r\n" +
"\r\n" +
"[Meadows]\r\n" +
"# posts, two-plank board in a frame, thatch ridge roof, header sign, explorer table 1 m in front\r\n" +
"wood_pole2       ; -1.75 ; 0    ; 0     ; 0 ; 1x3.4mx1\r\n" +
"wood_pole2       ;  1.75 ; 0    ; 0     ; 0 ; 1x3.4mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_beam        ;  0    ; 3.2  ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"wood_beam        ;  0    ; 0.85 ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"wood_roof_top    ;  0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n" +
"\r\n" +
"[Black Forest]\r\n" +
"# stone base, core-wood posts and vines\r\n" +
"# lower ; m = the board stands that much lower: every part with y above 0, the notes and the header\r\n" +
"lower ; 0.5\r\n" +
"stone_wall_1x1   ; -1.75 ; 0    ; 0     ; 0 ; 0.55mx0.45mx0.55m\r\n" +
"stone_wall_1x1   ;  1.75 ; 0    ; 0     ; 0 ; 0.55mx0.45mx0.55m\r\n" +
"stone_wall_1x1   ;  0    ; 0    ; -0.05 ; 0 ; 3.0mx0.35mx0.45m\r\n" +
"wood_pole_log    ; -1.75 ; 0.4  ; 0     ; 0 ; 1x3.0mx1\r\n" +
"wood_pole_log    ;  1.75 ; 0.4  ; 0     ; 0 ; 1x3.0mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_beam        ;  0    ; 3.2  ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"wood_beam        ;  0    ; 0.85 ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"wood_roof_top    ;  0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"vines            ; -1.7  ; 0.4  ; 0.15  ; 0 ; 0.9mx2.8mx1\r\n" +
"vines            ;  1.7  ; 0.4  ; 0.15  ; 0 ; 0.9mx2.8mx1\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n" +
"\r\n" +
"[Swamp]\r\n" +
"# iron-bound frame from here on, darker roof, swamp overgrowth\r\n" +
"woodiron_pole    ; -1.75 ; 0    ; 0     ; 0 ; 1x3.4mx1\r\n" +
"woodiron_pole    ;  1.75 ; 0    ; 0     ; 0 ; 1x3.4mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"woodiron_beam    ;  0    ; 3.2  ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"woodiron_beam    ;  0    ; 0.85 ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"darkwood_roof_top ; 0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"vines            ; -1.7  ; 0    ; 0.15  ; 0 ; 0.9mx3.0mx1\r\n" +
"vines            ;  1.7  ; 0    ; 0.15  ; 0 ; 0.9mx3.0mx1\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n" +
"\r\n" +
"[Mountains]\r\n" +
"# stone feet around log posts standing on the ground (each part follows the ground under it), log beams,\r\n" +
"# side braces 1 m further out and 1 m lower, each on its own stone block\r\n" +
"stone_wall_1x1   ; -1.75 ; 0    ; 0     ; 0 ; 0.6mx0.45mx0.6m\r\n" +
"stone_wall_1x1   ;  1.75 ; 0    ; 0     ; 0 ; 0.6mx0.45mx0.6m\r\n" +
"wood_pole_log ; -1.75 ; 0 ; 0 ; 0 ; 1x3.4mx1\r\n" +
"wood_pole_log ;  1.75 ; 0 ; 0 ; 0 ; 1x3.4mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_log_4x0.5|wood_beam ; 0 ; 3.2  ; 0.08 ; 0 ; 3.8mx0.35mx1\r\n" +
"wood_wall_log_4x0.5|wood_beam ; 0 ; 0.8  ; 0.08 ; 0 ; 3.8mx0.35mx1\r\n" +
"wood_log_45|wood_beam_45 ; -3.25 ; -0.6 ; 0 ; 0   ; 1\r\n" +
"wood_log_45|wood_beam_45 ;  3.25 ; -0.6 ; 0 ; 180 ; 1\r\n" +
"stone_wall_1x1   ; -4.0  ; 0    ; 0     ; 0 ; 0.7mx0.45mx0.7m\r\n" +
"stone_wall_1x1   ;  4.0  ; 0    ; 0     ; 0 ; 0.7mx0.45mx0.7m\r\n" +
"darkwood_roof_top ; 0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n" +
"\r\n" +
"[Plains]\r\n" +
"woodiron_pole    ; -1.75 ; 0    ; 0     ; 0 ; 1x3.4mx1\r\n" +
"woodiron_pole    ;  1.75 ; 0    ; 0     ; 0 ; 1x3.4mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"woodiron_beam    ;  0    ; 3.2  ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"woodiron_beam    ;  0    ; 0.85 ; 0.08  ; 0 ; 3.7mx1x1\r\n" +
"wood_roof_top    ;  0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n" +
"\r\n" +
"[Mistlands]\r\n" +
"# iron-bound wood frame like the Plains board\r\n" +
"stone_wall_1x1   ; -1.75 ; 0    ; 0     ; 0 ; 0.6mx0.45mx0.6m\r\n" +
"stone_wall_1x1   ;  1.75 ; 0    ; 0     ; 0 ; 0.6mx0.45mx0.6m\r\n" +
"woodiron_pole ; -1.75 ; 0.4 ; 0 ; 0 ; 1x3.0mx1\r\n" +
"woodiron_pole ;  1.75 ; 0.4 ; 0 ; 0 ; 1x3.0mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"woodiron_beam ; 0 ; 3.2  ; 0.08 ; 0 ; 3.7mx1x1\r\n" +
"woodiron_beam ; 0 ; 0.85 ; 0.08 ; 0 ; 3.7mx1x1\r\n" +
"darkwood_roof_top ; 0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n" +
"\r\n" +
"[Ashlands]\r\n" +
"stone_wall_1x1   ; -1.75 ; 0    ; 0     ; 0 ; 0.6mx0.45mx0.6m\r\n" +
"stone_wall_1x1   ;  1.75 ; 0    ; 0     ; 0 ; 0.6mx0.45mx0.6m\r\n" +
"woodiron_pole ; -1.75 ; 0.4 ; 0 ; 0 ; 1x3.0mx1\r\n" +
"woodiron_pole ;  1.75 ; 0.4 ; 0 ; 0 ; 1x3.0mx1\r\n" +
"wood_wall_half   ;  0    ; 0.95 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"wood_wall_half   ;  0    ; 2.05 ; -0.04 ; 0 ; 3.3mx1.1mx1\r\n" +
"woodiron_beam ; 0 ; 3.2  ; 0.08 ; 0 ; 3.7mx1x1\r\n" +
"woodiron_beam ; 0 ; 0.85 ; 0.08 ; 0 ; 3.7mx1x1\r\n" +
"darkwood_roof_top ; 0    ; 3.32 ; 0     ; 0 ; 3.9mx0.6mx1.4m\r\n" +
"sign             ;  0    ; 3.92 ; 0     ; 0 ; 1.5mx0.42mx1\r\n" +
"piece_cartographytable ; 0 ; 0 ; 1.7  ; 0 ; 1\r\n";
    }
}
