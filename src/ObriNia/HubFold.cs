using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ObriNia
{
    /// <summary>One collapsible block on a board: a header you press to open
    /// or close it, a marker that turns with it, and a row panel that eases
    /// rather than snapping. Which blocks are open is kept in a set the
    /// caller supplies.</summary>
    internal sealed class HubFold
    {
        /// <summary>Opens over a fifth of a second.</summary>
        private const float Speed = 1.0f / 0.2f;

        /// <summary>Kept while the board rebuilds, so reopening it never snaps.</summary>
        internal HashSet<string> open;
        internal string key;
        internal RectTransform rows;
        internal RectTransform mark;
        internal LayoutElement body;
        internal CanvasGroup fade;
        internal float shut;
        internal float wide;
        private float at;

        /// <summary>
        /// Remove reports whether the key was there, so one lookup flips the state.
        /// </summary>
        internal void Toggle()
        {
            if (!open.Remove(key))
            {
                open.Add(key);
            }
        }

        /// <summary>Shows the state a fold reopens at, at once, without the
        /// easing that is for a player toggling it while the board is open.</summary>
        internal void Snap()
        {
            at = open.Contains(key) ? 1.0f : 0.0f;
            Apply();
        }

        /// <summary>Eases the panel toward its target and opens the layout's
        /// reserved height in step with it, computed from the rows themselves.</summary>
        internal void Tick()
        {
            if (body == null)
            {
                return;
            }
            // Unscaled time, so folds still ease while the game is paused.
            at = Mathf.MoveTowards(at, open.Contains(key) ? 1.0f : 0.0f, Time.unscaledDeltaTime * Speed);
            Apply();
        }

        private void Apply()
        {
            // SmoothStep gives an ease in and out over the linear at.
            float eased = Mathf.SmoothStep(0.0f, 1.0f, at);
            mark.localRotation = Quaternion.Euler(0.0f, 0.0f, Mathf.Lerp(shut, wide, eased));
            // The body stays active from the moment closing starts until at reaches zero, so
            // closing still animates.
            bool seen = at > 0.0f;
            if (body.gameObject.activeSelf != seen)
            {
                body.gameObject.SetActive(seen);
            }
            if (!seen)
            {
                return;
            }
            // The panel asks the layout for its own height rather than keeping a
            // promised one, so a row that wraps after it is drawn can never be
            // cut off inside it.
            float now = LayoutUtility.GetPreferredHeight(rows) * eased;
            // A write is skipped for changes under half a unit, which keeps the layout from
            // rebuilding every frame; a negative value, meaning unset, is always written.
            if (Mathf.Abs(body.preferredHeight - now) > 0.5f || body.preferredHeight < 0.0f)
            {
                body.preferredHeight = body.minHeight = now;
            }
            fade.alpha = eased;
            // Input is taken only past 60% open, so half-shown rows cannot be clicked.
            fade.interactable = fade.blocksRaycasts = at > 0.6f;
        }
    }
}
