/*
 * Reads the camp layout text file into per-trader records: buildings, trader, board, caravan,
 * wagon and dummy spots, decor, skipped pieces, altitude bands and biome areas. Parsing is lazy:
 * every lookup calls Load, which does nothing while _buildings is set, and Reload clears
 * _buildings so the next lookup reads the file again. Before parsing, Load restores a missing file
 * from a mirror, swaps a file without the current format marker for the built-in template, passes
 * the lines through CampLayoutUpgrade.Apply, refreshes the mirror and appends default dummy lines.
 * Single-spot lookups return the last matching line, so a later line for the same trader wins.
 * Building.Load joins a blueprint with its fence, greenery, path lamps and decor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace ImmersiveTrader;

// Trader camps laid out from blueprints, read from BepInEx/config/ImmersiveTrader-camps.cfg. The syntax
// is documented in DefaultTemplate, which is written when the file is missing or has an older format.
internal static class CampBlueprintConfig
{
    /// <summary>
    /// Load compares this against the whole file text, comments included; the template carries the
    /// same line, so a freshly written template passes the check and is not replaced on the next
    /// load.
    /// </summary>
    private const string FormatMarker = "# format 15";

    // Where the layout file is mirrored, outside BepInEx/config, so a wiped server folder does not lose it.
    private static string _mirror;

    /// <summary>
    /// The live layout sits directly in BepInEx's config folder; this is the file Load reads,
    /// writes when missing and mirrors.
    /// </summary>
    internal static string FilePath => Path.Combine(Paths.ConfigPath, "ImmersiveTrader-camps.cfg");

    private static string Mirror()
    {
        // Only a successful path is cached; after a failure _mirror stays null, so the lookup and
        // its warning repeat on every later call.
        if (_mirror != null)
            return _mirror;
        try
        {
            // The assignment both stores and returns the path; any exception while building it is
            // caught below and turns into a null result.
            return _mirror = Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Legacy),
                "ObriNia-state", "ImmersiveTrader", "ImmersiveTrader-camps.cfg");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Camp layout mirror path unavailable (" + e.Message +
                                  "); the live layout is only as safe as BepInEx/config on this server.");
            return null;
        }
    }

    // At load, before the file is read: restore a missing layout from the mirror.
    internal static void RestoreFromMirrorIfMissing()
    {
        try
        {
            // An existing layout is never overwritten: the mirror is copied only when the live
            // file is absent, which is why File.Copy is called without overwrite.
            if (File.Exists(FilePath))
                return;
            var src = Mirror();
            // A null mirror path or a mirror that was never written means there is nothing to
            // restore, and nothing is logged.
            if (src == null || !File.Exists(src))
                return;
            // The config folder is created first so the copy has a target directory.
            Directory.CreateDirectory(Paths.ConfigPath);
            File.Copy(src, FilePath);
            Plugin.Log.LogWarning("Camp layout file was missing (host wipe?); restored from " + src + ".");
        }
        catch (Exception e)
        {
            // A failure is only logged; Load then goes on and writes the template if the file is
            // still missing.
            Plugin.Log.LogWarning("Camp layout not restored from its mirror (" + e.Message + ").");
        }
    }

    // Copies the layout to the mirror and into the state folder that 'it backup' copies.
    internal static void UpdateMirror()
    {
        // Two separate try blocks: a failure to write the mirror does not stop the second copy,
        // and the reverse.
        try
        {
            var dst = Mirror();
            // Nothing is copied without a mirror path or without a live file.
            if (dst == null || !File.Exists(FilePath))
                return;
            // The mirror's folder tree is created on first use; overwrite true replaces the
            // previous mirror with the current file.
            Directory.CreateDirectory(Path.GetDirectoryName(dst));
            File.Copy(FilePath, dst, true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Camp layout not mirrored (" + e.Message + ").");
        }
        try
        {
            // The second copy goes into the folder returned by StateFile.Folder for this mod,
            // under the same file name, also overwriting.
            if (File.Exists(FilePath))
                File.Copy(FilePath,
                    Path.Combine(ObriNia.StateFile.Folder("ImmersiveTrader"), "ImmersiveTrader-camps.cfg"),
                    true);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Camp layout not copied for 'it backup' (" + e.Message + ").");
        }
    }

    // Written when the file is missing or has an older format.
    internal const string DefaultTemplate = """
# ImmersiveTrader - trader camp layout (template to paste into)
# format 15
#
# Everything is relative to the camp centre, in metres: x = right, z = forward, rotY in degrees.
#
#   building ; trader ; blueprint ; x ; z ; rotY ; margin
#       blueprint = file name without extension from BepInEx/config/ImmersiveTrader/blueprints
#                   (.vbuild from valheimians.com or .blueprint from PlanBuild)
#       x, z      = where the CENTRE of the building's footprint goes, or auto = moved so that the
#                   trader spot ('inside' / 'front') is the camp centre
#       rotY      = turn in degrees, or water = entrance turned towards the nearest water
#       margin    = flat dirt ground around the building before the terrain slopes gently away,
#                   or none = leave the terrain as it is
#       options (optional, any order):
#         base=11         ground level in the blueprint file (default y 0; foundations go below)
#         crop=60         keep only pieces within 60 m of the centre (very large builds)
#         entrance=x z    the entrance in the blueprint file's coordinates (when it has no outer door);
#         entrance=x z dx dz   ... and the direction out of it (x, z), e.g. -1 0 = out towards -x
#         step=5 side=2   trader spot this far from the entrance / off to the side
#         board=7.5 5     board this far out from the entrance / aside (default 7.5 5)
#         floor=5         an inside trader stands on a floor this high above the ground
#         cut=5           leave out everything below this height of the file (a cellar)
#         exclude=x1 z1 x2 z2   leave out everything inside this rectangle of the file
#         foundation      extend the lowest stone walls 4 m down into the ground
#         fence=stake_wall      a fence around the building with a gap at the entrance
#         fence=a@h+b@h   several pieces per fence segment at these heights (Midka-like yard fence)
#         remove=x1 z1 x2 z2 y1 y2   leave out everything inside this box of the file (one roof, one bench)
#         settle          every separate building goes down onto the ground (a village built on hills)
#         paths           grass stays: dirt only under each building, paved paths between them
#         greenery        vines on the outer walls of the building (a forest house)
#         nature=none     leave out the blueprint's own trees, stones and bushes
#         (crop keeps whole buildings: those whose centre lies within the distance)
#   trader ; trader ; inside | front
#       inside = on a floor 5+ m in from the entrance, facing it; front = step m out from the entrance
#       (the entrance is the building's outer door, or its outermost stairs when it has no door)
#   trader ; trader ; seat ; prefab
#       seated on that seat piece of the building (a chair, a bench, piece_bathtub), with its animation
#       optional: ; x ; z  (the seat of that prefab nearest to it) and ; pull=0.4 (the seat moved back first)
#   decor ; trader ; prefab ; x ; z ; rotY [; scale]
#       an extra piece (a rock, a bush, a tree) on the camp ground, in the blueprint file's coordinates
#   caravan ; trader ; file ; x ; y ; z ; rotY      or      caravan ; trader ; x ; z ; rotY
#       where the trader's Lox caravan stands: it camp caravan (stand there, look
#       where its head should point); file = blueprint coordinates, else the camp's own frame
#   board ; trader ; file ; x ; y ; z ; rotY
#       exact board spot in file coordinates (it camp board: stand there, look where readers will stand)
#   trader ; trader ; file ; x ; y ; z ; rotY
#       exact spot in the blueprint file's coordinates, the same in every world: stand there and
#       type  it camp trader  (it camp drop  leaves out the building you stand next to)
#   trader ; trader ; x ; y ; z ; rotY
#       exact spot; y = height above the camp ground, or auto = on the floor found there
#   board ; trader ; door
#       beside the path in front of the entrance, facing out
#   board ; trader ; near
#       beside the door nearest to the trader (a trader standing in a village square)
#   altitude ; trader ; min ; max
#       height above the water where the camp may be generated (e.g. low / high mountain slopes)
#   area ; trader ; edge | median | everywhere
#       where in its biome the camp may be generated (edge = the border of the biome)
#   board ; trader ; x ; z ; rotY
#       exact spot (default without a board line: in front of the trader)
#   skip ; trader ; prefab, prefab, ...
#       blueprint pieces left out of this trader's buildings (e.g. a stone floor: dirt instead)
#
# Buildings are local visuals: nothing is saved into the world, they cannot be damaged, built on
# or looted, and doors are left out so doorways stay open. Terrain levelling, the no-build area and
# the camp size apply to camps generated after the change (a new world shows everything).
# Preview anywhere:  it blueprint build <name>     Rebuild camps after editing:  it camps refresh
# Lines starting with # are ignored. Decimal separator: dot or comma.


# Current saved positions; moved together with their original houses.
building ; midka ; meadows-home ; auto ; auto ; 0 ; 4 ; step=5
trader   ; midka ; inside
board    ; midka ; door
caravan  ; midka ; file ; 3.61 ; 0 ; -5.64 ; 286.55
skip     ; midka ; piece_chest_wood, piece_xmastree
building ; troldad ; arty-mtippi ; auto ; auto ; 0 ; 3 ; step=5.5 ; side=2.5
trader   ; troldad ; front
board    ; troldad ; file ; 9.13 ; 0 ; 15.34 ; 20.9
caravan  ; troldad ; file ; 16.94 ; 0 ; 6.35 ; 23.19
building ; garvinia ; death-mountain ; auto ; auto ; water ; none ; base=4 ; entrance=-9.5 5 ; step=3 ; side=2.5 ; board=2 6
trader   ; garvinia ; file ; -51.09 ; 21.67 ; 10.18 ; 296.19 ; base=front
board    ; garvinia ; file ; -8.08 ; 2.74 ; -13.25 ; 124.84
caravan  ; garvinia ; file ; -3.12 ; 3.75 ; 7.81 ; 160.39
altitude ; garvinia ; 0.5 ; 3.5
area     ; garvinia ; edge
building ; hrothgar ; forteca ; auto ; auto ; 0 ; 3 ; base=6.5 ; cut=5 ; foundation ; entrance=28.1 26.1 -1 0 ; step=6 ; side=2.5 ; board=10.5 3
trader   ; hrothgar ; file ; 30.95 ; 6.61 ; 26.13 ; 266.5
board    ; hrothgar ; file ; 26.18 ; 6.5 ; 14.87 ; 269.5
caravan  ; hrothgar ; file ; 23.06 ; 6.5 ; 38.3 ; 222.1
altitude ; hrothgar ; 60 ; 100
building ; ylva_frost ; mountainfob ; auto ; auto ; 0 ; 3 ; step=5
trader   ; ylva_frost ; inside
board    ; ylva_frost ; door
skip     ; ylva_frost ; piece_chest_wood, piece_chest_barrel
altitude ; ylva_frost ; 110 ; 165
building ; bjarki_goldtooth ; fantasyhouse ; 1.1 ; -1.35 ; 0 ; 4
trader   ; bjarki_goldtooth ; seat ; piece_chair03 ; -16.95 ; 0.05 ; pull=0.4
board    ; bjarki_goldtooth ; file ; -1.17 ; 0 ; 9.42 ; 134.45
caravan  ; bjarki_goldtooth ; file ; -3.3 ; 0 ; -12.23 ; 68.75
building ; ragnar_turnipson ; plains-house ; auto ; auto ; 0 ; 4 ; step=5
trader   ; ragnar_turnipson ; seat ; piece_bathtub
board    ; ragnar_turnipson ; file ; 6.83 ; 0 ; -0.58 ; 315.55
caravan  ; ragnar_turnipson ; file ; 13.48 ; 0 ; 6.83 ; 245.55
wagon    ; midka ; file ; -1.95 ; 0 ; 15.89 ; 188.35
wagon    ; troldad ; file ; 15.11 ; 0.11 ; -3.58 ; 2.85
wagon    ; bjarki_goldtooth ; file ; -9.91 ; 0 ; -18.12 ; 38.95
wagon    ; ragnar_turnipson ; file ; 27.62 ; 0 ; 6.96 ; 283.8
wagon    ; ylva_frost ; file ; -18.93 ; 0 ; -3.3 ; 131.1
wagon    ; hrothgar ; file ; 17.45 ; 6.5 ; 16.07 ; 312.15
skip ; hrothgar ; rune_floor_bal, stone_floor_triangle_bal, stone_platform_bal, vigvisir_floor_bal
building ; rudy_warg ; gumdrop-v2 ; auto ; auto ; 0 ; 8 ; foundation ; step=6
trader ; rudy_warg ; file ; -0.78 ; 4.22 ; 14.28 ; 187.35 ; base=front
board ; rudy_warg ; file ; -6.42 ; 0 ; -1.99 ; 214.45
skip ; rudy_warg ; piece_chest_wood, piece_chest_barrel
building ; grelka ; sorcerer-tower ; auto ; auto ; 0 ; 4 ; foundation ; step=5
trader ; grelka ; file ; 0 ; 0.89 ; -1.35 ; 31.79
board ; grelka ; file ; 8.24 ; 0 ; 0.52 ; 43.39
wagon ; grelka ; file ; -7.64 ; 0 ; 5.82 ; 70.84
caravan ; grelka ; file ; -8.39 ; 0 ; 12.42 ; 103.69
wagon ; rudy_warg ; file ; 10.43 ; 0 ; -1.06 ; 241.15
caravan ; rudy_warg ; file ; -11.81 ; 0 ; 4.72 ; 175.95
# camps coastal revision 20260929
building ; grimvald ; small-lighthouse ; 0 ; 0 ; water ; none ; entrance=3.15 -1.28 0.924 -0.383 ; step=3
trader ; grimvald ; file ; 0.89 ; 0.46 ; 1.24 ; 150.11 ; base=front
board ; grimvald ; file ; 0.23 ; -0.49 ; -6.03 ; 140.56
caravan ; grimvald ; file ; 4.85 ; -0.32 ; 5.34 ; 153.91
altitude ; grimvald ; 1 ; 3
building ; cmok ; gjall-hunter-keep ; 0 ; 0 ; 0 ; 4 ; base=-0.1 ; entrance=-7.9 -4.49 0.924 0.383 ; step=5
trader ; cmok ; file ; -14.4 ; 11.29 ; -5.84 ; 258.69 ; base=front
board ; cmok ; door
building ; spalony_zenek ; ashen-spire ; 0 ; 0 ; 0 ; 4 ; base=-1.5 ; entrance=-12.6 5.5 -0.924 0.383 ; step=5
trader ; spalony_zenek ; inside
board ; spalony_zenek ; file ; -8.18 ; -2.29 ; 9.03 ; 325.41
caravan ; spalony_zenek ; file ; -13.68 ; -2.5 ; -5.01 ; 341.31
building ; skjold_cinderborn ; barber-shop ; 0 ; 0 ; 0 ; 4 ; base=-0.5 ; entrance=-0.33 -0.47 0.707 0.707
trader ; skjold_cinderborn ; file ; -7.12 ; 10.93 ; -3.98 ; 183.1 ; base=front
board ; skjold_cinderborn ; file ; 3 ; -0.5 ; -2 ; 45
caravan ; skjold_cinderborn ; file ; -9.46 ; -0.5 ; 4.09 ; 109.6
skip ; skjold_cinderborn ; piece_barber, wood_floor, fire_pit_iron
building ; mokra_dzika ; home-on-stilts-dock ; 0 ; 0 ; 0 ; none ; base=0.8 ; entrance=6 0 0 -1
trader ; mokra_dzika ; seat ; piece_throne01
board ; mokra_dzika ; file ; 6.28 ; 1.05 ; -2.48 ; 151.3
caravan ; mokra_dzika ; file ; 20.77 ; 1.05 ; 3.36 ; 231.6
# camps land-and-cellar revision 20260930
# camps mokra-water revision 20260930

""";

    /// <summary>
    /// Null means not parsed yet: Load tests only this field, and each parse fills it together with
    /// every other collection.
    /// </summary>
    private static List<Building> _buildings;
    /// <summary>
    /// These initialisers matter only before the first Load; each Load replaces every collection
    /// with a fresh one.
    /// </summary>
    private static List<Altitude> _altitudes = new();
    /// <summary>
    /// Keyed by trader id, case-insensitively; a later area line for the same trader overwrites the
    /// earlier one.
    /// </summary>
    private static Dictionary<string, Heightmap.BiomeArea> _areas = new(StringComparer.OrdinalIgnoreCase);
    private static List<TraderSpot> _traders = new();
    private static List<BoardSpot> _boards = new();
    private static List<BoardSpot> _caravans = new();
    private static List<BoardSpot> _wagons = new();
    private static List<BoardSpot> _dummies = new();

    /// <summary>
    /// One band per altitude line; Min and Max are stored as written, without being put in order.
    /// </summary>
    internal sealed record Altitude(string TraderId, float Min, float Max);
    private static List<Decor> _decor = new();

    // Built-in dummy spots per trader; a hand-placed "dummy" line for the same trader replaces its default.
    private static readonly string[] DefaultDummies =
    {
        "dummy    ; midka ; file ; 16.38 ; 0 ; 16.11 ; 67.5",
        "dummy    ; troldad ; file ; 5.17 ; 0 ; 16.1 ; 0",
        "dummy    ; grimvald ; file ; -1.86 ; 8.51 ; 0.8 ; 172.51",
        "dummy    ; rudy_warg ; file ; 4.6 ; 0.1 ; 5.41 ; 315",
        "dummy    ; mokra_dzika ; file ; 12.62 ; 1.05 ; 0.29 ; 157.5",
        "dummy    ; garvinia ; file ; -70.13 ; 3.84 ; -9.48 ; 27.19",
        "dummy    ; hrothgar ; file ; 21.79 ; 6.5 ; 26.06 ; 270",
        "dummy    ; ylva_frost ; file ; -1.58 ; 5.62 ; 8.84 ; 225",
        "dummy    ; ragnar_turnipson ; file ; 4.79 ; 0 ; -10.5 ; 247.5",
        "dummy    ; bjarki_goldtooth ; file ; -7.96 ; 2.1 ; 2.84 ; 247.5",
        "dummy    ; grelka ; file ; -7.12 ; 0.8 ; 0.11 ; 112.5",
        "dummy    ; spalony_zenek ; file ; -3.96 ; 6.1 ; -6.19 ; 22.5",
        "dummy    ; skjold_cinderborn ; file ; -5.81 ; 10.93 ; -10.36 ; 0",
        "dummy    ; cmok ; file ; -18.24 ; 3.14 ; -5.04 ; 112.5",
    };

    /// <summary>
    /// Mode is "inside", "front", "seat", "file" or "fixed"; Offset holds x and z; Height is null
    /// for inside/front lines and for a fixed line whose y does not parse; Base, Prefab and Pull
    /// are set only by seat and file lines.
    /// </summary>
    internal sealed record TraderSpot(string TraderId, string Mode, Vector2 Offset, float? Height, float RotationY,
        string Base = "front", string Prefab = null, float Pull = 0f);

    /// <summary>
    /// Shared by boards, caravans, wagons and dummies; Mode is "file", "local", "fixed", "door" or
    /// "near", and only file lines set Height, from their y field.
    /// </summary>
    internal sealed record BoardSpot(string TraderId, string Mode, Vector2 Offset, float RotationY, float? Height = null);

    /// <summary>
    /// Position holds x and z in the blueprint file's coordinates; Scale is 1 when the line gives
    /// none.
    /// </summary>
    internal sealed record Decor(string TraderId, string Prefab, Vector2 Position, float RotationY, float Scale);

    /// <summary>
    /// One building line; a trader may have several. RotationY is 0 when FaceWater is set, and
    /// LevelMargin is -1 for a margin of none.
    /// </summary>
    internal sealed record Building(string TraderId, string Blueprint, Vector2 Offset, float RotationY,
        float LevelMargin, bool AutoPosition = false, bool FaceWater = false)
    {
        /// <summary>
        /// Any margin from 0 up levels the ground; only the -1 stored for none turns levelling off.
        /// </summary>
        internal bool Levels => LevelMargin >= 0;
        internal float? BaseY { get; init; }
        internal float Crop { get; init; }
        internal Vector2? Entrance { get; init; }
        internal Vector2? EntranceOut { get; init; }
        /// <summary>
        /// Used when the line has no step= option.
        /// </summary>
        internal float Step { get; init; } = 3f;
        internal float Side { get; init; }
        internal float FloorHint { get; init; }
        internal Vector2? BoardOffset { get; init; }
        internal float? Cut { get; init; }
        /// <summary>
        /// Each rectangle is (x1, z1, x2, z2) exactly as written, corners not reordered, whereas
        /// Remove boxes are put into min/max order during parsing.
        /// </summary>
        internal IReadOnlyList<Vector4> Exclude { get; init; } = Array.Empty<Vector4>();
        internal bool Foundation { get; init; }
        internal IReadOnlyList<Bounds> Remove { get; init; } = Array.Empty<Bounds>();
        internal bool Settle { get; init; }
        internal bool PavedPaths { get; init; }
        internal bool Greenery { get; init; }
        internal bool NoNature { get; init; }
        internal string Fence { get; init; }

        /// <summary>
        /// Loads the blueprint with this building's options, then layers extras in a fixed order:
        /// fence, greenery, lamps along paved paths, then the trader's decor. When the blueprint
        /// cannot be loaded it returns null with the loader's error, and lamps and decor are
        /// skipped.
        /// </summary>
        internal BlueprintLibrary.Blueprint Load(out string error)
        {
            // The last Options argument is false only when paths is set without nature=none: paths
            // alone gives false, while paths with nature=none, or no paths option, gives true.
            var loaded = BlueprintLibrary.Load(Blueprint, out error,
                new BlueprintLibrary.Options(BaseY, Crop, Cut, Exclude, Foundation,
                    Remove, Settle, NoNature || !PavedPaths));
            // Each step receives the previous step's result, so greenery is added to the already
            // fenced blueprint.
            if (loaded != null && !string.IsNullOrEmpty(Fence)) loaded = CampLayout.WithFence(this, loaded, Fence);
            if (loaded != null && Greenery) loaded = CampLayout.WithGreenery(this, loaded);
            // Decor whose x, z falls on a building of the fenced and greened blueprint is dropped;
            // this test runs before any lamps or decor are added.
            var decor = loaded == null ? new List<Decor>() :
                CampBlueprintConfig.DecorFor(TraderId).Where(d => !BlueprintLibrary.OnBuilding(loaded, d.Position.x, d.Position.y)).ToList();
            if (loaded != null && PavedPaths)
            {
                // Paths run from the trader's file spot when its mode is file (at height 0),
                // otherwise from the blueprint origin.
                var tr = TraderFor(TraderId);
                var centre = tr?.Mode == "file" ? new Vector3(tr.Offset.x, 0, tr.Offset.y) : loaded.Origin;
                var lamps = new List<BlueprintLibrary.Piece>();
                // k counts lamp slots across all segments, including slots skipped for lying on a
                // building, so the sides keep alternating.
                int k = 0;
                foreach (var (a, b) in BlueprintLibrary.VillagePaths(loaded, centre))
                {
                    // d is the segment's horizontal vector, height ignored, and l its length in
                    // metres.
                    var d = new Vector3(b.x - a.x, 0f, b.z - a.z); var l = d.magnitude;
                    // Segments shorter than 8 m get no lamps.
                    if (l < 8f) continue;
                    // side is the horizontal unit vector perpendicular to the segment.
                    var u = d / l; var side = Vector3.Cross(Vector3.up, u);
                    // Slots start at 7 m and repeat every 14 m while more than 4 m of the segment
                    // remain: a 30 m segment gets slots at 7 and 21 (35 is past 26), a 12 m one
                    // only at 7, a 10 m one none.
                    for (float s = 7f; s < l - 4f; s += 14f)
                    {
                        // Even slots sit 2.2 m along side and face -side, odd slots 2.2 m the
                        // other way and face +side, so every lamp looks back across the path.
                        var p = a + u * s + side * (k % 2 == 0 ? 2.2f : -2.2f);
                        // Lamps are set at the blueprint origin's height, not at the path point's
                        // own y.
                        if (!BlueprintLibrary.OnBuilding(loaded, p.x, p.z))
                            lamps.Add(new BlueprintLibrary.Piece("piece_dvergr_lantern_pole",
                                Quaternion.LookRotation(-side * (k % 2 == 0 ? 1f : -1f)),
                                new Vector3(p.x, loaded.Origin.y, p.z), Vector3.one));
                        k++;
                    }
                }
                // The label passed to WithPieces carries the number of lamps.
                if (lamps.Count > 0) loaded = BlueprintLibrary.WithPieces(loaded, "@lamps" + lamps.Count, lamps);
            }
            // The decor label hashes each prefab name with its x and z rounded to one decimal, so
            // moving or swapping an item gives a different label; each piece sits at the origin
            // height, turned about y and scaled evenly.
            if (loaded != null && decor.Count > 0)
                loaded = BlueprintLibrary.WithPieces(loaded, "@decor" +
                    string.Join("_", decor.Select(d => $"{d.Prefab}{d.Position.x:0.#}{d.Position.y:0.#}")).GetStableHashCode(),
                    decor.Select(d => new BlueprintLibrary.Piece(d.Prefab, Quaternion.Euler(0, d.RotationY, 0),
                        new Vector3(d.Position.x, loaded.Origin.y, d.Position.y), Vector3.one * d.Scale)));
            // Null when the blueprint failed to load.
            return loaded;
        }
    }

    /// <summary>
    /// Null when the trader has no area line; with several, the last one read wins.
    /// </summary>
    internal static Heightmap.BiomeArea? AreaFor(string traderId)
    {
        Load();
        return _areas.TryGetValue(traderId, out var a) ? a : null;
    }

    /// <summary>
    /// Null when the trader has no altitude line; with several, the last one wins.
    /// </summary>
    internal static Altitude AltitudeFor(string traderId)
    {
        Load();
        return _altitudes.LastOrDefault(a => a.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every building line of every trader, in file order.
    /// </summary>
    internal static IReadOnlyList<Building> Buildings
    {
        get
        {
            Load();
            return _buildings;
        }
    }

    /// <summary>
    /// All buildings of one trader, ids compared case-insensitively; empty when it has none.
    /// </summary>
    internal static IEnumerable<Building> For(string traderId) =>
        Buildings.Where(b => b.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The last trader line for the id wins; null without one. Building.Load also uses it to pick
    /// where paved paths start.
    /// </summary>
    internal static TraderSpot TraderFor(string traderId)
    {
        Load();
        return _traders.LastOrDefault(t => t.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Every decor line for the trader in file order; unlike the spot lookups, no line overrides
    /// another.
    /// </summary>
    internal static IEnumerable<Decor> DecorFor(string traderId)
    {
        Load();
        return _decor.Where(d => d.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The last caravan line for the trader, file or local form, wins; null without one.
    /// </summary>
    internal static BoardSpot CaravanFor(string traderId)
    {
        Load();
        return _caravans.LastOrDefault(b => b.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The last wagon line for the trader wins; null without one.
    /// </summary>
    internal static BoardSpot WagonFor(string traderId)
    {
        Load();
        return _wagons.LastOrDefault(b => b.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Traders listed in DefaultDummies always get a spot, because Load appends their default when
    /// the file has no dummy line for them.
    /// </summary>
    internal static BoardSpot DummyFor(string traderId)
    {
        Load();
        return _dummies.LastOrDefault(b => b.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Null when the trader has no board line; the template describes that case as a board in front
    /// of the trader.
    /// </summary>
    internal static BoardSpot BoardFor(string traderId)
    {
        Load();
        return _boards.LastOrDefault(b => b.TraderId.Equals(traderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Trader id to piece prefab names; several skip lines for one trader add to the same set.
    /// </summary>
    private static Dictionary<string, HashSet<string>> _skips = new(StringComparer.OrdinalIgnoreCase);

    // Blueprint pieces always left out of a trader's buildings.
    internal static IReadOnlyCollection<string> SkipFor(string traderId)
    {
        // Returns an empty collection, never null, for a trader without skip lines.
        Load();
        return _skips.TryGetValue(traderId, out var s) ? s : Array.Empty<string>();
    }

    /// <summary>
    /// Returns false when the blueprint cannot be loaded; centre is still set from the building's
    /// Offset, and halfSize stays zero.
    /// </summary>
    internal static bool TryFootprint(Building building, out Vector3 centre, out Vector2 halfSize)
    {
        centre = new Vector3(building.Offset.x, 0, building.Offset.y);
        halfSize = Vector2.zero;
        // Goes through Building.Load, so the size includes any fence, greenery, lamps and decor;
        // e.g. a Size of 10 by 6 gives a half size of (6.5, 4.5).
        var b = building.Load(out _);
        if (b == null)
            return false;
        // The blueprint's horizontal size plus 1.5 m of dirt pad around it.
        halfSize = new Vector2(b.Size.x * 0.5f + 1.5f, b.Size.z * 0.5f + 1.5f);
        return true;
    }

    /// <summary>
    /// Drops only the parsed state; the next lookup runs Load again, which rereads the file and
    /// repeats the restore, upgrade and mirror steps.
    /// </summary>
    internal static void Reload() => _buildings = null;

    private static void Load()
    {
        // Parses once; later lookups reuse the same collections until Reload.
        if (_buildings != null)
            return;
        // auto is matched case-insensitively for building x and z.
        bool Auto(string w) => w.Equals("auto", StringComparison.OrdinalIgnoreCase);
        // Fresh collections mean a reload forgets lines that were deleted from the file.
        _buildings = new List<Building>();
        _traders = new List<TraderSpot>();
        _boards = new List<BoardSpot>();
        _caravans = new List<BoardSpot>();
        _wagons = new List<BoardSpot>();
        _dummies = new List<BoardSpot>();
        _decor = new List<Decor>();
        _skips = new(StringComparer.OrdinalIgnoreCase);
        _altitudes = new List<Altitude>();
        _areas = new(StringComparer.OrdinalIgnoreCase);
        string[] lines;
        try
        {
            // The config folder is created so the template can be written even when the folder
            // does not exist yet.
            Directory.CreateDirectory(Paths.ConfigPath);
            // Restoring runs before the format check, so a mirrored file of an older format is
            // restored first, then kept as .old.bak and replaced.
            RestoreFromMirrorIfMissing();
            // A layout without the current format marker is kept as .old.bak and replaced by the template.
            if (File.Exists(FilePath) && !File.ReadAllText(FilePath).Contains(FormatMarker))
            {
                // The backup overwrites any earlier .old.bak, so only the most recently replaced
                // file is kept.
                var old = FilePath + ".old.bak";
                File.Copy(FilePath, old, true);
                File.Delete(FilePath);
                WorldCheck.ConfigNote("Camp layout upgraded; previous file kept as " + old + ".");
            }
            // Covers both a first run and the file deleted just above.
            if (!File.Exists(FilePath))
                File.WriteAllText(FilePath, DefaultTemplate);
            lines = File.ReadAllLines(FilePath);
            // The lines returned by CampLayoutUpgrade.Apply, not the raw file lines, are what gets
            // parsed.
            lines = CampLayoutUpgrade.Apply(lines, FilePath);
            // The mirror is refreshed only after a successful read, so it follows the current
            // file.
            UpdateMirror();
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Camp layout could not be read ({FilePath}): {e.Message}");
            // On any failure above, the built-in template is parsed instead and no mirror is
            // written; splitting on '\n' alone can leave a '\r' that Trim removes later.
            lines = DefaultTemplate.Split('\n');
        }
        // Default dummy lines are appended for traders without a hand-placed one.
        lines = WithDefaultDummies(lines);
        // A 1-based counter for warnings; it counts every line, comments and blanks included, and
        // runs on into the appended dummy defaults.
        int number = 0;
        foreach (var raw in lines)
        {
            number++;
            var line = raw;
            // Everything from the first '#' on is dropped, so '#' cannot appear inside a value.
            var hash = line.IndexOf('#');
            if (hash >= 0)
                line = line[..hash];
            line = line.Trim();
            if (line.Length == 0)
                continue;
            // Fields are split on ';' and trimmed, so spacing around separators does not matter;
            // w[0] is the keyword, compared in lower case.
            var w = line.Split(';');
            for (int i = 0; i < w.Length; i++) w[i] = w[i].Trim();
            // Cases are tried from top to bottom and the first guard that matches wins; trader,
            // caravan, wagon, dummy and board each have several forms told apart by these guards,
            // and a line that no guard accepts reaches the warning at default.
            switch (w[0].ToLowerInvariant())
            {
                // edit lines are accepted and ignored.
                case "edit":
                    break;
                // A building needs a trader id, a blueprint name, x and z as numbers or auto, and
                // rotY as a number or water; margin and options are optional.
                case "building" when w.Length >= 6 && w[1].Length > 0 && w[2].Length > 0 &&
                    (Auto(w[3]) || TryF(w[3], out _)) && (Auto(w[4]) || TryF(w[4], out _)) &&
                    (w[5].Equals("water", StringComparison.OrdinalIgnoreCase) || TryF(w[5], out _)):
                    var auto = Auto(w[3]) || Auto(w[4]);
                    // TryF leaves 0 for auto, so an auto axis is stored as 0, and AutoPosition is
                    // true when either axis is auto.
                    TryF(w[3], out var ax); TryF(w[4], out var az);
                    var faceWater = w[5].Equals("water", StringComparison.OrdinalIgnoreCase);
                    TryF(w[5], out var ra);
                    // Missing or unparsable margin gives 4, none gives -1, and negative numbers
                    // clamp to 0; e.g. 3 gives 3, -2 gives 0.
                    var margin = w.Length < 7 ? 4f : w[6].Equals("none", StringComparison.OrdinalIgnoreCase) ? -1f :
                        (TryF(w[6], out var m) ? Mathf.Max(0f, m) : 4f);
                    // With water the stored rotation is 0 and FaceWater carries the choice.
                    var b = new Building(w[1], w[2], new Vector2(ax, az),
                        faceWater ? 0f : ra, margin, auto, faceWater);
                    // Options start at the eighth field; each makes a modified copy with 'with',
                    // so a repeated key overwrites the earlier value, except exclude and remove,
                    // which accumulate.
                    for (int k = 7; k < w.Length; k++)
                    {
                        // Bare flags, nature=none included, are matched as whole tokens,
                        // case-insensitively, before any key=value parsing.
                        if (w[k].Equals("foundation", StringComparison.OrdinalIgnoreCase)) { b = b with { Foundation = true }; continue; }
                        if (w[k].Equals("settle", StringComparison.OrdinalIgnoreCase)) { b = b with { Settle = true }; continue; }
                        if (w[k].Equals("paths", StringComparison.OrdinalIgnoreCase)) { b = b with { PavedPaths = true }; continue; }
                        if (w[k].Equals("greenery", StringComparison.OrdinalIgnoreCase)) { b = b with { Greenery = true }; continue; }
                        if (w[k].Equals("nature=none", StringComparison.OrdinalIgnoreCase)) { b = b with { NoNature = true }; continue; }
                        // A token that is no flag and has no '=' after its first character is
                        // ignored without a warning.
                        var eq = w[k].IndexOf('=');
                        if (eq > 0)
                        {
                            // Keys are lower-cased; a value may hold several numbers separated by
                            // spaces or '/'.
                            var key = w[k][..eq].Trim().ToLowerInvariant();
                            var v = w[k][(eq + 1)..].Trim();
                            var xy = v.Split(new[] { ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
                            // entrance takes x and z; with four numbers the last two also set
                            // EntranceOut, and with three only the first two are used.
                            if (key == "entrance" && xy.Length >= 2 && TryF(xy[0], out var ex) && TryF(xy[1], out var ez))
                            {
                                b = b with { Entrance = new Vector2(ex, ez) };
                                if (xy.Length >= 4 && TryF(xy[2], out var ox) && TryF(xy[3], out var oz))
                                    b = b with { EntranceOut = new Vector2(ox, oz) };
                                continue;
                            }
                            // exclude needs exactly four numbers; with another count the value is
                            // not one number, so it falls through to the unknown-option warning.
                            if (key == "exclude" && xy.Length == 4 && TryF(xy[0], out var ex1) &&
                                TryF(xy[1], out var ez1) && TryF(xy[2], out var ex2) && TryF(xy[3], out var ez2))
                            {
                                // Append with ToList builds a new list each time, so copies made
                                // earlier keep their own lists.
                                b = b with { Exclude = b.Exclude.Append(new Vector4(ex1, ez1, ex2, ez2)).ToList() };
                                continue;
                            }
                            // remove takes six numbers in the order x1 z1 x2 z2 y1 y2.
                            if (key == "remove" && xy.Length == 6 && TryF(xy[0], out var r1) &&
                                TryF(xy[1], out var r2) && TryF(xy[2], out var r3) && TryF(xy[3], out var r4) &&
                                TryF(xy[4], out var r5) && TryF(xy[5], out var r6))
                            {
                                var box = new Bounds();
                                // Each axis is put in min/max order: remove=1 5 -1 2 0 3 gives a
                                // box from (-1, 0, 2) to (1, 3, 5) in x, y, z.
                                box.SetMinMax(new Vector3(Mathf.Min(r1, r3), Mathf.Min(r5, r6), Mathf.Min(r2, r4)),
                                    new Vector3(Mathf.Max(r1, r3), Mathf.Max(r5, r6), Mathf.Max(r2, r4)));
                                b = b with { Remove = b.Remove.Append(box).ToList() };
                                continue;
                            }
                            // fence keeps its whole value text, '+' and '@' included, for
                            // CampLayout.WithFence.
                            if (key == "fence" && v.Length > 0) { b = b with { Fence = v }; continue; }
                            // board= needs exactly two numbers: distance out from the entrance and
                            // distance aside.
                            if (key == "board" && xy.Length == 2 && TryF(xy[0], out var bx) && TryF(xy[1], out var bz))
                            {
                                b = b with { BoardOffset = new Vector2(bx, bz) };
                                continue;
                            }
                            // The remaining keys take a single number; a single number under an
                            // unrecognised key leaves the building unchanged, with no warning.
                            if (TryF(v, out var nv))
                            {
                                // crop clamps negatives to 0; base, step, side, cut and floor are
                                // taken as written.
                                b = key switch
                                {
                                    "base" => b with { BaseY = nv },
                                    "crop" => b with { Crop = Mathf.Max(0f, nv) },
                                    "step" => b with { Step = nv },
                                    "side" => b with { Side = nv },
                                    "cut" => b with { Cut = nv },
                                    "floor" => b with { FloorHint = nv },
                                    _ => b
                                };
                                continue;
                            }
                            // Reached by a key=value option whose value is not one number and fits
                            // none of the forms above.
                            Plugin.Log.LogWarning($"Camp layout line {number}: unknown option '{w[k]}'.");
                        }
                    }
                    // The building is added even when some of its options were unknown.
                    _buildings.Add(b);
                    break;
                // Any word other than edge or median, in any case, selects Everything.
                case "area" when w.Length >= 3 && w[1].Length > 0:
                    _areas[w[1]] = w[2].ToLowerInvariant() switch
                    {
                        "edge" => Heightmap.BiomeArea.Edge, "median" => Heightmap.BiomeArea.Median, _ => Heightmap.BiomeArea.Everything
                    };
                    break;
                // Both bounds must parse; otherwise the line falls to the warning.
                case "altitude" when w.Length >= 4 && w[1].Length > 0 && TryF(w[2], out var min) && TryF(w[3], out var max):
                    _altitudes.Add(new Altitude(w[1], min, max));
                    break;
                // The plain inside/front form: the mode is stored in lower case, with zero offset,
                // no height and rotation 0.
                case "trader" when w.Length >= 3 && w[1].Length > 0 &&
                    (w[2].Equals("inside", StringComparison.OrdinalIgnoreCase) || w[2].Equals("front", StringComparison.OrdinalIgnoreCase)):
                    _traders.Add(new TraderSpot(w[1], w[2].Equals("inside", StringComparison.OrdinalIgnoreCase) ? "inside" : "front", Vector2.zero, null, 0f));
                    break;
                case "trader" when w.Length >= 4 && w[1].Length > 0 && w[2].Equals("seat", StringComparison.OrdinalIgnoreCase)
                    && w[3].Length > 0:
                    var sBase = w.Skip(4).Any(x => x.Equals("front", StringComparison.OrdinalIgnoreCase)) ? "front" : "inside";
                    // Offset is used only when both x and z parse, else zero; Base is front only
                    // when a later field is exactly front, otherwise inside.
                    var sOff = w.Length >= 6 && TryF(w[4], out var sx) && TryF(w[5], out var sz) ? new Vector2(sx, sz) : Vector2.zero;
                    float sPull = 0f;
                    // When pull= appears more than once, the last parsable one wins.
                    foreach (var token in w.Skip(4))
                        if (token.StartsWith("pull=", StringComparison.OrdinalIgnoreCase) && TryF(token.Substring(5), out var p)) sPull = p;
                    // Seat spots store height 0 and rotation 0, with the seat prefab from the
                    // fourth field kept as Prefab.
                    _traders.Add(new TraderSpot(w[1], "seat", sOff, 0f, 0f, sBase, w[3], sPull));
                    break;
                // Decor needs a trader, a prefab and three numbers; the optional seventh field is
                // the scale, 1 when missing or unparsable.
                case "decor" when w.Length >= 6 && w[1].Length > 0 && w[2].Length > 0 &&
                    TryF(w[3], out var dx) && TryF(w[4], out var dz) && TryF(w[5], out var dr):
                    var ds = w.Length >= 7 && TryF(w[6], out var scale) ? scale : 1f;
                    _decor.Add(new Decor(w[1], w[2], new Vector2(dx, dz), dr, ds));
                    break;
                // file does not parse as a number, so the local form below never takes a file
                // line; a file line with a bad number misses both and reaches the warning. Offset
                // keeps x and z, Height the y.
                case "caravan" when w.Length >= 7 && w[1].Length > 0 && w[2].Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    TryF(w[3], out var cx) && TryF(w[4], out var cy) && TryF(w[5], out var cz) && TryF(w[6], out var cr):
                    _caravans.Add(new BoardSpot(w[1], "file", new Vector2(cx, cz), cr, cy));
                    break;
                // Local spots keep x, z and rotation in the camp's own frame, without a height.
                case "caravan" when w.Length >= 5 && w[1].Length > 0 && TryF(w[2], out var ccx) && TryF(w[3], out var ccz) && TryF(w[4], out var ccr):
                    _caravans.Add(new BoardSpot(w[1], "local", new Vector2(ccx, ccz), ccr));
                    break;
                // Wagon lines are parsed exactly like caravan lines, in file and local forms.
                case "wagon" when w.Length >= 7 && w[1].Length > 0 && w[2].Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    TryF(w[3], out var qx) && TryF(w[4], out var qy) && TryF(w[5], out var qz) && TryF(w[6], out var qr):
                    _wagons.Add(new BoardSpot(w[1], "file", new Vector2(qx, qz), qr, qy));
                    break;
                case "wagon" when w.Length >= 5 && w[1].Length > 0 && TryF(w[2], out var qlx) && TryF(w[3], out var qlz) && TryF(w[4], out var qlr):
                    _wagons.Add(new BoardSpot(w[1], "local", new Vector2(qlx, qlz), qlr));
                    break;
                // Dummy lines, the appended defaults included, take the same file and local forms
                // as caravans.
                case "dummy" when w.Length >= 7 && w[1].Length > 0 && w[2].Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    TryF(w[3], out var dvx) && TryF(w[4], out var dvy) && TryF(w[5], out var dvz) && TryF(w[6], out var dvr):
                    _dummies.Add(new BoardSpot(w[1], "file", new Vector2(dvx, dvz), dvr, dvy));
                    break;
                case "dummy" when w.Length >= 5 && w[1].Length > 0 && TryF(w[2], out var dlx) && TryF(w[3], out var dlz) && TryF(w[4], out var dlr):
                    _dummies.Add(new BoardSpot(w[1], "local", new Vector2(dlx, dlz), dlr));
                    break;
                // The file form of a board is tried first; the door/near and plain x z rotY forms
                // come further down.
                case "board" when w.Length >= 7 && w[1].Length > 0 && w[2].Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    TryF(w[3], out var bfx) && TryF(w[4], out var bfy) && TryF(w[5], out var bfz) && TryF(w[6], out var bfr):
                    _boards.Add(new BoardSpot(w[1], "file", new Vector2(bfx, bfz), bfr, bfy));
                    break;
                // Base is inside only with a base=inside field after rotY; any other value,
                // base=front included, gives front.
                case "trader" when w.Length >= 7 && w[1].Length > 0 && w[2].Equals("file", StringComparison.OrdinalIgnoreCase) &&
                    TryF(w[3], out var fx) && TryF(w[4], out var fy) && TryF(w[5], out var fz) && TryF(w[6], out var fr):
                    var flr = w.Skip(7).Any(x => x.Equals("base=inside", StringComparison.OrdinalIgnoreCase)) ? "inside" : "front";
                    _traders.Add(new TraderSpot(w[1], "file", new Vector2(fx, fz), fy, fr, flr));
                    break;
                // Tried after the file form; w[2] must be a number, so file lines never land here,
                // and the y field (w[3]) is not part of the guard.
                case "trader" when w.Length >= 6 && w[1].Length > 0 && TryF(w[2], out var lx) &&
                    TryF(w[4], out var ly) && TryF(w[5], out var lr):
                {
                    // A y that does not parse, such as auto, gives a null height; Offset keeps x
                    // and z.
                    float? height = TryF(w[3], out var lh) ? lh : (float?)null;
                    _traders.Add(new TraderSpot(w[1], "fixed", new Vector2(lx, ly), height, lr));
                    break;
                }
                // Prefab names are separated by commas; blanks are dropped and duplicates merge in
                // the case-insensitive set.
                case "skip" when w.Length >= 3 && w[1].Length > 0:
                    if (!_skips.TryGetValue(w[1], out var set))
                        _skips[w[1]] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in w[2].Split(','))
                        if (p.Trim().Length > 0)
                            set.Add(p.Trim());
                    break;
                // door and near boards are stored in lower case with zero offset and rotation.
                case "board" when w.Length >= 3 && w[1].Length > 0 &&
                    (w[2].Equals("door", StringComparison.OrdinalIgnoreCase) || w[2].Equals("near", StringComparison.OrdinalIgnoreCase)):
                    _boards.Add(new BoardSpot(w[1], w[2].ToLowerInvariant(), Vector2.zero, 0f));
                    break;
                // Three numbers: x, z and rotY in the camp's own frame, stored with mode fixed.
                case "board" when w.Length >= 5 && w[1].Length > 0 && TryF(w[2], out var bx) &&
                    TryF(w[3], out var bz) && TryF(w[4], out var brot):
                    _boards.Add(new BoardSpot(w[1], "fixed", new Vector2(bx, bz), brot));
                    break;
                default:
                    // Any line no guard accepted, including a known keyword with too few or
                    // unparsable fields, is logged and skipped.
                    Plugin.Log.LogWarning($"Camp layout line {number}: expected 'building ; trader ; " +
                        "blueprint ; x|auto ; z|auto ; rotY|water ; margin|none', " +
                        "'trader ; trader ; inside|front', 'trader ; trader ; x ; y|auto ; z ; rotY', " +
                        "'board ; trader ; door|near' or 'board ; trader ; x ; z ; rotY'.");
                    break;
            }
        }
    }

    /// <summary>
    /// Commas become dots before parsing with the invariant culture, so "2,5" and "2.5" both give
    /// 2.5.
    /// </summary>
    private static bool TryF(string s, out float value) =>
        float.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Returns the given lines followed by each default dummy line whose trader has no dummy line
    /// yet.
    /// </summary>
    private static string[] WithDefaultDummies(string[] lines)
    {
        // A hand-placed line overrides its default: edit or delete the one you want in the config
        // file; this only appends what is missing.
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in lines)
        {
            // Comments are cut off before the keyword is checked, so a commented-out dummy line
            // does not count.
            var w = raw.Split('#')[0].Split(';');
            // Any dummy line counts, even one the parser later rejects for bad fields; that trader
            // then gets no default either.
            if (w.Length > 1 && w[0].Trim().Equals("dummy", StringComparison.OrdinalIgnoreCase))
                present.Add(w[1].Trim());
        }
        var merged = new List<string>(lines);
        // Field 1 of each default line is its trader id.
        foreach (var line in DefaultDummies)
            if (!present.Contains(line.Split(';')[1].Trim()))
                merged.Add(line);
        // Defaults come after the file's own lines, so warnings about them carry numbers past the
        // end of the file.
        return merged.ToArray();
    }
}
