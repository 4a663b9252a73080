/*
 * Loads room blueprints from the text that Host.Templates supplies into a name lookup that ignores
 * case. The lookup is built on the first Find or All call and rebuilt by Reload. Each blueprint
 * becomes a RoomTemplateFile holding one TemplateObject per piece line. A template that throws
 * while parsing is logged and left out, and the others still load.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace ImmersiveTrader.Dungeons
{
    /// <summary>
    /// One placed piece: a prefab name, a local placement and the optional trailing text field.
    /// Scale stays one unless the line carries three scale fields that all parse.
    /// </summary>
    internal sealed class TemplateObject
    {
        internal string Prefab;
        internal Vector3 Position;
        internal Quaternion Rotation = Quaternion.identity;
        internal Vector3 Scale = Vector3.one;
        internal string Info = "";
    }

    internal sealed class RoomTemplateFile
    {
        internal string Name;
        internal string Path;
        internal readonly List<TemplateObject> Objects = new List<TemplateObject>();
    }

    internal static class Blueprints
    {
        private static Dictionary<string, RoomTemplateFile> templates;
        /// <summary>
        /// Incremented on every Reload, so its value changes whenever the lookup has been rebuilt.
        /// </summary>
        internal static int Revision;

        internal static string Folder
        {
            get { return Host.TemplatesWhere; }
        }

        internal static void Reload()
        {
            // A fresh dictionary replaces the old one, so templates no longer supplied vanish.
            // Because the comparer ignores case, two names that differ only in case collide and
            // the later one wins.
            templates = new Dictionary<string, RoomTemplateFile>(StringComparer.OrdinalIgnoreCase);
            Revision++;
            foreach (KeyValuePair<string, string[]> template in Host.Templates())
            {
                try
                {
                    // Any exception from Parse, such as a malformed number, skips only this
                    // template.
                    RoomTemplateFile file = Parse(template.Key, template.Value);
                    templates[file.Name] = file;
                }
                catch (Exception ex)
                {
                    Host.Log.LogWarning(
                        "IT dung template " + template.Key + ": " + ex.Message);
                }
            }
            Host.Log.LogInfo(
                "IT dung: " + templates.Count + " room template(s) in " + Folder + ".");
        }

        internal static RoomTemplateFile Find(string name)
        {
            if (templates == null) Reload();
            RoomTemplateFile file;
            return templates.TryGetValue(name, out file) ? file : null;
        }

        internal static IEnumerable<RoomTemplateFile> All()
        {
            if (templates == null) Reload();
            return templates.Values;
        }

        /// <summary>
        /// Uses the invariant culture, so "1.5" parses the same on any locale; bad text throws,
        /// which aborts the whole file in Reload.
        /// </summary>
        private static float Number(string text)
        {
            return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static RoomTemplateFile Parse(string name, string[] lines)
        {
            RoomTemplateFile file = new RoomTemplateFile { Name = name, Path = name };
            bool pieces = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // A "#" line starts a section. Piece lines count only after a header beginning
                // with #Pieces (any case), and any other header switches them off again.
                if (line.StartsWith("#", StringComparison.Ordinal))
                {
                    pieces = line.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!pieces) continue;
                string[] f = line.Split(';');
                // Lines with fewer than nine ";" fields are dropped without a message. Field 1 is
                // never read, fields 2-4 give the position, and fields 5-8 give the quaternion x,
                // y, z, w exactly as written.
                if (f.Length < 9) continue;
                TemplateObject o = new TemplateObject
                {
                    Prefab = f[0],
                    Position = new Vector3(Number(f[2]), Number(f[3]), Number(f[4])),
                    Rotation = new Quaternion(Number(f[5]), Number(f[6]), Number(f[7]), Number(f[8])),
                    Info = f.Length > 9 ? f[9] : ""
                };
                float sx;
                float sy;
                float sz;
                // Scale applies only when fields 10-12 all parse; a 12-field line keeps scale (1,
                // 1, 1).
                if (f.Length >= 13
                    && float.TryParse(f[10], NumberStyles.Float, CultureInfo.InvariantCulture, out sx)
                    && float.TryParse(f[11], NumberStyles.Float, CultureInfo.InvariantCulture, out sy)
                    && float.TryParse(f[12], NumberStyles.Float, CultureInfo.InvariantCulture, out sz))
                    o.Scale = new Vector3(sx, sy, sz);
                file.Objects.Add(o);
            }
            return file;
        }
    }
}
