/*
 * Holds a tablet puzzle's layout data: a gate position, view and slot entries kept in sorted key
 * order, and a gate string.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Type = System.Type;

namespace ObriNia.Dungeons
{
    internal sealed class TabletSet
    {
        internal Vector3 GateAt;
        internal readonly SortedDictionary<int, TemplateObject> Views = new SortedDictionary<int, TemplateObject>();
        internal readonly SortedDictionary<int, TemplateObject> Slots = new SortedDictionary<int, TemplateObject>();
        internal string Gate = "";
    }
}
