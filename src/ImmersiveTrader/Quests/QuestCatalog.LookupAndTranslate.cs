/*
 * Holds the shared quest list, finds quests in it by trader or id, and rewrites every
 * player-facing string of each quest and objective in place with its localised copy once.
 */
using System.Collections.Generic;
using System.Linq;

namespace ImmersiveTrader.Quests
{
    /// <summary>
    /// Every quest the mod knows, looked up by id or by the trader that hands it out.
    /// </summary>
    internal static partial class QuestCatalog
    {
        /// <summary>
        /// Shared by both lookups and by Translate, so lookups made after Translate see localised
        /// text.
        /// </summary>
        internal static readonly List<QuestDef> All;

        /// <summary>
        /// Filtering is lazy: the scan over All happens only when the result is enumerated.
        /// </summary>
        internal static IEnumerable<QuestDef> ForTrader(string traderId)
        {
            return All.Where(q => q.TraderId == traderId);
        }

        /// <summary>
        /// Returns null when no quest matches; with duplicate ids the earliest entry in All wins.
        /// </summary>
        internal static QuestDef Get(string id)
        {
            return All.FirstOrDefault(q => q.Id == id);
        }

        /// <summary>
        /// Guards against a second pass, which would send already translated text back through
        /// Tr.T.
        /// </summary>
        private static bool translated;

        internal static void Translate()
        {
            // Runs once: replaces the text of every quest and objective with its
            // localised copy.
            if (translated)
            {
                return;
            }

            // Set before the loop, so a throw partway through is not retried on a later call.
            translated = true;
            int translatedQuests = 0;
            foreach (QuestDef q in All)
            {
                q.Title = Tr.T(q.Title);
                q.Description = Tr.T(q.Description);
                q.LockedText = Tr.T(q.LockedText);
                q.ProgressText = Tr.T(q.ProgressText);
                q.CompleteText = Tr.T(q.CompleteText);
                q.IntroVariant = Tr.T(q.IntroVariant);
                q.LostText = Tr.T(q.LostText);
                q.LostEndText = Tr.T(q.LostEndText);
                // Keys are copied first so the loop does not walk the live key collection while
                // its values are replaced.
                foreach (string idName in q.CompleteVariants.Keys.ToList())
                {
                    q.CompleteVariants[idName] = Tr.T(q.CompleteVariants[idName]);
                }
                // An index loop is used because elements are replaced, which foreach cannot do.
                for (int i = 0; i < q.Requirements.Count; i++)
                {
                    q.Requirements[i] = Tr.T(q.Requirements[i]);
                }
                foreach (ObjectiveDef o in q.Objectives)
                {
                    o.Text = Tr.T(o.Text);
                    o.Prompt = Tr.T(o.Prompt);
                    o.ReadTitle = Tr.T(o.ReadTitle);
                    o.ReadText = Tr.T(o.ReadText);
                    o.FailText = Tr.T(o.FailText);
                    o.DeathText = Tr.T(o.DeathText);
                    o.Dialogue = Tr.T(o.Dialogue);
                    if (o.Pages != null)
                    {
                        for (int pageIndex = 0; pageIndex < o.Pages.Length; pageIndex++)
                        {
                            o.Pages[pageIndex] = Tr.T(o.Pages[pageIndex]);
                        }
                    }
                    foreach (string outcome in o.TextByOutcome.Keys.ToList()) { o.TextByOutcome[outcome] = Tr.T(o.TextByOutcome[outcome]); }
                    foreach (TallyDef tally in o.Tallies)
                    {
                        tally.Label = Tr.T(tally.Label);
                    }
                }
                translatedQuests++;
            }

            // Reached only once; the count then equals All.Count.
            Plugin.Log.LogDebug("Quests: " + translatedQuests + " quests in " + Tr.Language + ".");
        }
    }
}
