using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ImmersiveTrader.Models;

namespace ImmersiveTrader;

/// <summary>
/// Composite contract targets. A contract normally hunts one prefab, described as
/// <c>prefab</c>. A composite target lists several parts in a single string:
/// <c>name|name|...:count;name:count</c>. Per-part progress is kept in the
/// contract context as <c>encounter|token|n,n,...</c>.
/// </summary>
internal static class ContractTargets
{
    /// <summary>
    /// Any colon makes a target composite, so a plain single-prefab target must never contain ':'.
    /// </summary>
    internal static bool IsComposite(string target) => target.IndexOf(':') >= 0;

    /// <summary>
    /// "Wolf|Ulv:3;Fenring_Cultist_Hildir" gives [Wolf, Ulv] × 3 and [Fenring_Cultist_Hildir] × 1.
    /// A missing, unparsable, zero or negative count becomes 1. Composite counts are used as
    /// written, with no reputation scaling.
    /// </summary>
    internal static IReadOnlyList<Part> Parts(string target) => target.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(p => p.Split(':'))
        .Select(p => new Part(
            p[0].Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(),
            p.Length > 1 && int.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var count)
                ? Math.Max(1, count) : 1))
        .ToList();

    /// <summary>How many kills a contract requires, whichever shape it has.</summary>
    internal static int Required(TraderActivityDefinition contract, int reputationLevel) =>
        IsComposite(contract.TargetPrefab)
            ? Parts(contract.TargetPrefab).Sum(p => p.Count)
            : ContractRequirementScaling.Scale(ActivitySettings.BaseKills(contract), reputationLevel);

    /// <summary>"3 x Wolf, Geirrhafa" — how the objective reads on the board.</summary>
    internal static string Describe(string target, int required) => IsComposite(target)
        ? string.Join(", ", Parts(target).Select(p => p.Count == 1
            ? ContractTargetNames.DisplayName(p.Prefabs[0])
            : string.Format("{0} x {1}", p.Count, ContractTargetNames.DisplayName(p.Prefabs[0]))))
        : string.Format("{0} x {1}", required, ContractTargetNames.DisplayName(target));

    /// <summary>
    /// Per-part progress, for contract sheets: "✓ Geirrhafa, 2/3 x Greydwarf Shaman".
    /// </summary>
    internal static string DescribeProgress(string target, string context)
    {
        if (!IsComposite(target)) return string.Empty;
        var parts = Parts(target);
        // Progress shorter than the part list reads as zero for the missing parts.
        var done = ReadPartProgress(context, parts.Count);
        return string.Join(", ", parts.Select((p, i) =>
        {
            // Clamped so extra kills still show 3/3 rather than 4/3.
            var got = Math.Min(done[i], p.Count);
            var name = ContractTargetNames.DisplayName(p.Prefabs[0]);
            return p.Count == 1
                ? (got > 0 ? "✓ " : string.Empty) + name
                : string.Format("{0}/{1} x {2}", got, p.Count, name);
        }));
    }

    /// <summary>
    /// Keys are wanted prefabs. Killing any listed variant counts as killing the key monster.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> SameMonster = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["Skeleton"] = new[] { "Skeleton_NoArcher" },
        ["Skeleton_Swamps"] = new[] { "Skeleton_Swamps_noarcher" },
        ["Skeleton_Mountains"] = new[] { "Skeleton_Mountains_noarcher" },
        ["Draugr"] = new[] { "Draugr_Ranged", "Draugr_sleeping", "Draugr_Ranged_sleeping" },
        ["Leech"] = new[] { "Leech_cave" }
    };

    /// <summary>
    /// Does a killed instance satisfy a wanted prefab? Accepts the instance's
    /// "(Clone)" suffix and the known variants of the wanted prefab.
    /// </summary>
    internal static bool Matches(string wanted, string killed) =>
        killed == wanted
        || killed.StartsWith(wanted + "(Clone)", StringComparison.Ordinal)
        || (SameMonster.TryGetValue(wanted, out var same) && same.Any(s => killed == s || killed.StartsWith(s + "(Clone)", StringComparison.Ordinal)));

    /// <summary>
    /// A part is satisfied by a kill of any one of its alternative prefabs, "(Clone)" instances
    /// included.
    /// </summary>
    internal static bool PartMatches(Part part, string killed) => part.Prefabs.Any(p => Matches(p, killed));

    internal sealed record Part(string[] Prefabs, int Count);

    /// <summary>
    /// Context is "encounter|token|n,n,...". With fewer than three fields every part reads zero. An
    /// unparsable value reads as zero, and extra values are ignored.
    /// </summary>
    internal static int[] ReadPartProgress(string context, int parts)
    {
        var progress = new int[parts];
        var fields = context.Split('|');
        if (fields.Length < 3) return progress;
        var values = fields[2].Split(',');
        for (var i = 0; i < parts && i < values.Length; i++)
            int.TryParse(values[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out progress[i]);
        return progress;
    }

    /// <summary>
    /// Keeps the encounter and token and replaces only the counts. Missing fields become empty, so
    /// an empty context with two parts yields "||0,0".
    /// </summary>
    internal static string WritePartProgress(string context, int[] progress)
    {
        var fields = context.Split('|');
        var encounter = fields.Length > 0 ? fields[0] : string.Empty;
        var token = fields.Length > 1 ? fields[1] : string.Empty;
        return encounter + "|" + token
            + "|" + string.Join(",", progress.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Named dungeon bosses mapped to the dungeon holding them.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> BossDungeons = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["Skeleton_Hildir"] = "Hildir_crypt",
        ["Fenring_Cultist_Hildir"] = "Hildir_cave",
        ["GoblinBrute_Hildir"] = "Hildir_plainsfortress",
        ["GoblinShaman_Hildir"] = "Hildir_plainsfortress"
    };

    /// <summary>Named bosses anywhere inside a target's parts.</summary>
    internal static IEnumerable<string> Bosses(string target) =>
        Parts(target).SelectMany(p => p.Prefabs).Where(BossDungeons.ContainsKey).Distinct();
}
