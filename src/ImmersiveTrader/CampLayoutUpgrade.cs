/*
 * Upgrades a camp layout file, given as its lines and its path, through a fixed sequence of
 * revisions, each recognised by a marker line that the step before it appended. Apply finds the
 * newest marker present and resumes the chain from the step after it, so a file with no marker
 * goes through all four steps and one carrying the last marker is returned untouched. Each step
 * edits a list copy of the lines, appends its marker, copies the file at path to a timestamped
 * backup, rewrites the file, posts a note through WorldCheck.ConfigNote and hands its result to
 * the next step. Fields is the shared parser: it splits a line into trimmed ';' fields and yields
 * nothing for '#' comment lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ImmersiveTrader;

internal static class CampLayoutUpgrade
{
    /// <summary>
    /// Markers are matched against whole lines after trimming, case-sensitively, and the steps
    /// append them in the order Marker, LandRevision, WaterRevision, ZenekRevision.
    /// </summary>
    internal const string Marker = "# camps coastal revision 20260929";
    internal const string LandRevision = "# camps land-and-cellar revision 20260930";
    internal const string WaterRevision = "# camps mokra-water revision 20260930";

    internal const string ZenekRevision = "# camps zenek-ground revision 20260930";

    /// <summary>
    /// These are the trader ids whose lines the first step drops and rebuilds. The lookup ignores
    /// case, so a second field of "Grimvald" is dropped too.
    /// </summary>
    private static readonly HashSet<string> Replaced = new(StringComparer.OrdinalIgnoreCase)
    {
        "grimvald", "rudy_warg", "cmok", "grelka", "spalony_zenek", "skjold_cinderborn",
        "mokra_dzika",
    };

    internal static string[] Apply(string[] lines, string path)
    {
        // Markers are checked newest first, so a file holding several resumes after the latest
        // one. For example, Marker plus LandRevision goes straight to ApplyWaterRevision.
        if (lines.Any(l => l.Trim() == ZenekRevision)) return lines;
        if (lines.Any(l => l.Trim() == WaterRevision)) return ApplyZenekRevision(lines, path);
        if (lines.Any(l => l.Trim() == LandRevision)) return ApplyWaterRevision(lines, path);

        if (lines.Any(l => l.Trim() == Marker)) return ApplyLandRevision(lines, path);
        // With no marker, keep every line whose second field is not a replaced id. Comment lines
        // parse to no fields and blank lines to one field, so both survive the length test.
        var kept = lines.Where(l =>
        {
            var f = Fields(l);
            return f.Length < 2 || !Replaced.Contains(f[1]);
        }).ToList();
        // The embedded template is split on '\n'. Only its lines whose second field equals a
        // replaced id are ever copied out, so its comment text and marker lines never reach the
        // file from here.
        string[] block =
@"# ImmersiveTrader - trader camp layout (template to paste into)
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
".Split('\n');

        // For each replaced id, either carry over an older trader's lines or take the template's
        // lines for that id.
        foreach (var id in Replaced)
        {
            // rudy_warg inherits grimvald's lines and grelka inherits cmok's; the other ids get an
            // empty string and so have no predecessor.
            var old = id == "rudy_warg" ? "grimvald" : id == "grelka" ? "cmok" : "";
            if (old.Length > 0)
            {
                // This searches the incoming lines, not kept, because kept no longer holds
                // grimvald or cmok. The comparison here is case-sensitive, unlike the lookup in
                // Replaced.
                var previous = lines.Select(Fields).Where(f => f.Length > 2 && f[1] == old).ToList();
                // A predecessor is carried over only if it had a building line; otherwise the id
                // falls through to the template.
                if (previous.Any(f => f[0] == "building"))
                {
                    foreach (var source in previous)
                    {
                        // The rename is done in place in the field array and rejoined with " ; ".
                        // So "board;grimvald;door" becomes "board ; rudy_warg ; door", while
                        // grimvald itself receives fresh template lines on its own turn of the
                        // loop.
                        source[1] = id;
                        kept.Add(string.Join(" ; ", source));
                    }
                    continue;
                }
            }
            // Template lines are appended unchanged and of every kind: building, trader, board,
            // caravan, wagon, skip and altitude.
            kept.AddRange(block.Where(l =>
            {
                var f = Fields(l);
                return f != null && f.Length > 1 && f[1] == id;
            }));
        }
        // Hrothgar's skip lines are merged into one: existing entries come first, then the four
        // floor pieces, with duplicates dropped ignoring case. For example, "piece_a,
        // Rune_floor_bal" yields "piece_a, Rune_floor_bal, stone_floor_triangle_bal,
        // stone_platform_bal, vigvisir_floor_bal".
        var seasonalHrothgarSkips = kept.Select(Fields)
            .Where(f => f.Length > 2 && f[0] == "skip" && f[1] == "hrothgar")
            .SelectMany(f => f[2].Split(',')).Select(x => x.Trim());
        string[] seasonalFloors = ["rune_floor_bal", "stone_floor_triangle_bal",
            "stone_platform_bal", "vigvisir_floor_bal"];
        // string.Join enumerates the lazy query here, before RemoveAll below deletes the lines it
        // reads. Swapping those two steps would lose the existing entries.
        var hrothgarSkip = string.Join(", ", seasonalHrothgarSkips.Concat(seasonalFloors)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        kept.RemoveAll(l =>
        {
            var f = Fields(l);
            return f != null && f.Length > 1 && f[0] == "skip" && f[1] == "hrothgar";
        });
        // The merged line is always added, even when hrothgar had no skip line before.
        kept.Add("skip ; hrothgar ; " + hrothgarSkip);

        // The marker is appended last, so later runs of Apply start at ApplyLandRevision.
        kept.Add(Marker);
        // The timestamp is UTC down to the millisecond, 17 digits. File.Copy with overwrite set to
        // false throws if that backup name already exists, and the file is then left unwritten.
        // The copy takes whatever is at path before the rewrite.
        var backup = path + ".pre-coastal-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
        File.Copy(path, backup, false);
        File.WriteAllLines(path, kept);
        WorldCheck.ConfigNote("Coastal camps upgraded; prior layout saved to " + backup);
        // The in-memory list is passed on; the file is not read again.
        return ApplyLandRevision(kept.ToArray(), path);
    }

    /// <summary>
    /// Replaces two building lines and extends one skip list. The guard only matters for direct
    /// calls, since Apply already routes by marker.
    /// </summary>
    private static string[] ApplyLandRevision(string[] lines, string path)
    {
        if (lines.Any(l => l.Trim() == LandRevision)) return lines;
        var result = lines.ToList();
        // Removes every line with that kind and id, then appends the new one at the end. The line
        // is therefore present afterwards whether or not one existed before.
        void Replace(string kind, string id, string value)
        {
            result.RemoveAll(l => { var f = Fields(l); return f != null && f.Length > 1
                && f[0] == kind && f[1] == id; });
            result.Add(value);
        }
        Replace("building", "skjold_cinderborn", "building ; skjold_cinderborn ; barber-shop ; 0 ; 0 ; 0 ; 4 ; base=-0.5 ; entrance=-0.33 -0.47 0.707 0.707");
        Replace("building", "cmok", "building ; cmok ; gjall-hunter-keep ; 0 ; 0 ; 0 ; 4 ; base=-0.1 ; entrance=-7.9 -4.49 0.924 0.383 ; step=5");
        // This is the same merge as hrothgar's: Join evaluates the query before Replace deletes
        // the skip line it reads.
        var barberPrevious = result.Select(Fields)
            .Where(f => f.Length > 2 && f[0] == "skip" && f[1] == "skjold_cinderborn")
            .SelectMany(f => f[2].Split(',')).Select(x => x.Trim());
        var barberSkip = string.Join(", ", barberPrevious.Concat(new[] {
            "piece_barber", "wood_floor", "fire_pit_iron" }).Distinct(StringComparer.OrdinalIgnoreCase));
        Replace("skip", "skjold_cinderborn", "skip ; skjold_cinderborn ; " + barberSkip);

        // Rewrites the last mokra_dzika caravan line only when its x and z are literally "2" and
        // "-3"; "2.0" would not match and the line is left alone. The Length > 6 test requires all
        // seven fields.
        int huginPoint = result.FindLastIndex(l =>
        {
            var f = Fields(l);
            return f != null && f.Length > 6 && f[0] == "caravan" && f[1] == "mokra_dzika"
                   && f[3] == "2" && f[5] == "-3";
        });
        if (huginPoint >= 0) result[huginPoint] = "caravan ; mokra_dzika ; file ; 13 ; 0.1 ; -4 ; 90";

        result.Add(LandRevision);
        var backup = path + ".pre-land-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
        File.Copy(path, backup, false);
        File.WriteAllLines(path, result);
        WorldCheck.ConfigNote("Land/cellar camps upgraded; prior layout saved to " + backup);
        // The updated list goes on to the water step.
        return ApplyWaterRevision(result.ToArray(), path);
    }

    /// <summary>
    /// Makes two targeted edits to mokra_dzika lines, each applied only to an exact text match.
    /// </summary>
    private static string[] ApplyWaterRevision(string[] lines, string path)
    {
        if (lines.Any(l => l.Trim() == WaterRevision)) return lines;
        var result = lines.ToList();

        int platform = result.FindLastIndex(l =>
        {
            var f = Fields(l);
            return f != null && f.Length > 7 && f[0] == "building" && f[1] == "mokra_dzika"
                   && f[2] == "home-on-stilts-dock" && f.Any(x => x == "base=-1.2");
        });
        // string.Replace changes every "base=-1.2" in that line. For example, "... ; none ;
        // base=-1.2 ; entrance=6 0 0 -1" becomes "... ; none ; base=0.8 ; entrance=6 0 0 -1".
        if (platform >= 0) result[platform] = result[platform].Replace("base=-1.2", "base=0.8");
        // The board at file coordinates 10, 0.1, -3 is raised to a height of 1.05 and turned to
        // 180 degrees.
        int huginChair = result.FindLastIndex(l =>
        {
            var f = Fields(l);
            return f != null && f.Length > 6 && f[0] == "board" && f[1] == "mokra_dzika"
                   && f[2] == "file" && f[3] == "10" && f[4] == "0.1" && f[5] == "-3";
        });
        if (huginChair >= 0) result[huginChair] = "board ; mokra_dzika ; file ; 10 ; 1.05 ; -3 ; 180";

        result.Add(WaterRevision);
        var backup = path + ".pre-water-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
        File.Copy(path, backup, false);
        File.WriteAllLines(path, result);
        WorldCheck.ConfigNote("Mokra water camp upgraded; prior layout saved to " + backup);
        return ApplyZenekRevision(result.ToArray(), path);
    }

    /// <summary>
    /// This step has no marker check of its own and relies on Apply returning early when
    /// ZenekRevision is present. It splits lines itself instead of calling Fields; a '#' line
    /// yields fewer than eight fields, so it is never matched.
    /// </summary>
    private static string[] ApplyZenekRevision(string[] lines, string path)
    {
        var result = lines.ToList();
        int zenek = result.FindLastIndex(line =>
        {
            var f = line.Split(';').Select(x => x.Trim()).ToArray();
            return f.Length > 7 && f[0] == "building" && f[1] == "spalony_zenek"
                   && f[2] == "ashen-spire" && f.Contains("base=-2.5");
        });
        // Changes the building's base from -2.5 to -1.5. A line already at -1.5 is left as it is,
        // but the marker is still appended.
        if (zenek >= 0) result[zenek] = result[zenek].Replace("base=-2.5", "base=-1.5");
        result.Add(ZenekRevision);
        var backup = path + ".pre-zenek-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + ".bak";
        File.Copy(path, backup, false);
        File.WriteAllLines(path, result);
        WorldCheck.ConfigNote("Zenek spire lowered; prior layout saved to " + backup);
        // This is the end of the chain, so it returns the lines exactly as they were written to
        // the file.
        return result.ToArray();
    }

    /// <summary>
    /// Leading whitespace before '#' still marks a comment. A blank line gives one empty field, and
    /// so does a line without ';', so callers test Length before indexing.
    /// </summary>
    internal static string[] Fields(string line) =>
        line.TrimStart().StartsWith("#") ? [] :
        line.Split(';').Select(f => f.Trim()).ToArray();
}
