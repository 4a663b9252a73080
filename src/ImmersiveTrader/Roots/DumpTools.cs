/*
 * Console tools that export game data to files and copy built areas. One dispatcher reads the
 * command words and hands them to exporters that write sprites, UI trees, location and
 * nearby-building pictures, text listings and screenshots, all under one folder in the BepInEx
 * root. The location, room and nearby exports follow the same steps: collect mesh renderers while
 * skipping the coarser LOD levels, take their world bounds, join bounds that touch with
 * union-find, render each group through IconRender, and tile the icons on a six-column sheet.
 * CopyArea writes saved objects to a tab-separated text file. Paste reads that file back and
 * builds copies without network views, kept in a static list until they are cleared.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ImmersiveTrader.Roots;

internal static class DumpTools
{
    /// <summary>
    /// Upper limit on the number of PNGs one SaveAll call writes. Only successful saves count
    /// toward it, so sprites that are skipped or fail do not use up the budget.
    /// </summary>
    private const int MaxFiles = 600;

    /// <summary>
    /// One-line usage summary. It is printed for an unknown dumpsprites subcommand or when none is
    /// given.
    /// </summary>
    internal const string Help =
        "it paste <name>|clear | it copyarea <name> <x> <y> <z> [radius] [filter] | it dumpnear [radius] [filter] | it dumploc <location> | it dumpsprites ui | status | items [filter] | sprites <filter> | questitems | screen [seconds]";

    /// <summary>
    /// Every output file and subfolder lives under this directory in the BepInEx root. Folder
    /// creates subdirectories here, and the text outputs are written here directly.
    /// </summary>
    private static string Root => Path.Combine(BepInEx.Paths.BepInExRootPath, "DrariNor-dump");

    /// <summary>
    /// Returns false only when the first word is none of dumploc, paste, copyarea, dumpnear or
    /// dumpsprites. Every recognised command returns true, even after a usage message or a caught
    /// failure. Exceptions are reported to the terminal and logged with their full text rather than
    /// propagated.
    /// </summary>
    internal static bool Command(string[] a, Terminal t)
    {
        if (a.Length > 0 && a[0] == "dumploc")
        {
            // A Null graphics device means nothing can be blitted or rendered, so the
            // picture-based exports stop here before touching textures.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                t.AddString("No graphics device (dedicated server): nothing to dump.");
                return true;
            }
            if (a.Length < 2) { t.AddString("it dumploc <location>   e.g. it dumploc GoblinCamp2"); return true; }
            try { Location_(t, a[1]); }
            catch (Exception e) { t.AddString("Dump failed: " + e.Message); RootsModule.Log("dumploc: " + e); }
            return true;
        }
        if (a.Length > 0 && a[0] == "paste")
        {
            if (a.Length < 2) { t.AddString("it paste <name> [distance, default 8]   places a saved copy (DrariNor-dump/copy-<name>.txt) in front of you;  it paste clear  removes the pasted copies"); return true; }
            float d = 8;
            // A failed TryParse leaves d at 0, so it is reset to 8. The result is then clamped:
            // "it paste hut 100" places the copy 60 m away, and "it paste hut x" places it 8 m
            // away.
            if (a.Length > 2 && !float.TryParse(a[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out d)) d = 8;
            try { Paste(t, a[1], Mathf.Clamp(d, 2, 60)); }
            catch (Exception e) { global::ZNetView.m_forceDisableInit = false; t.AddString("Paste failed: " + e.Message); RootsModule.Log("paste: " + e); }
            return true;
        }
        if (a.Length > 0 && a[0] == "copyarea")
        {
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // Commas are turned into dots before the invariant parse, so coordinates typed in
            // either decimal style work. "12,5" and "12.5" both give 12.5.
            if (a.Length < 5 || !float.TryParse(a[2].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float cx)
                || !float.TryParse(a[3].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float cy)
                || !float.TryParse(a[4].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out float cz))
            { t.AddString("it copyarea <name> <x> <y> <z> [radius 3-60, default 15] [name filter]   (the coordinates are the 'pos' of the console or the map: x east-west, y height, z north-south)"); return true; }
            float r = 15;
            // Unlike paste, an unreadable radius is reported instead of falling back to the
            // default. A readable one is then clamped to 3–60 m, and the optional seventh word
            // becomes the prefab name filter.
            if (a.Length > 5 && !float.TryParse(a[5].Replace(',', '.'), System.Globalization.NumberStyles.Float, inv, out r)) { t.AddString("radius must be a number"); return true; }
            try { CopyArea(t, a[1], new Vector3(cx, cy, cz), Mathf.Clamp(r, 3, 60), a.Length > 6 ? a[6] : ""); }
            catch (Exception e) { t.AddString("Copy failed: " + e.Message); RootsModule.Log("copyarea: " + e); }
            return true;
        }
        if (a.Length > 0 && a[0] == "dumpnear")
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                t.AddString("No graphics device (dedicated server): nothing to dump.");
                return true;
            }
            float r = 45;
            // The radius is parsed with the current culture and clamped to 5–120 m. When no filter
            // word is given, the building grouping defaults to prefabs whose names contain
            // "goblin".
            if (a.Length > 1 && !float.TryParse(a[1], out r)) { t.AddString("it dumpnear [radius 5-120]   (stand in the camp; default 45 m)"); return true; }
            try { Near(t, Mathf.Clamp(r, 5, 120), a.Length > 2 ? a[2] : "goblin"); }
            catch (Exception e) { t.AddString("Dump failed: " + e.Message); RootsModule.Log("dumpnear: " + e); }
            return true;
        }
        if (a.Length == 0 || a[0] != "dumpsprites") return false;
        if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        {
            t.AddString("No graphics device (dedicated server): nothing to dump.");
            return true;
        }
        var sub = a.Length > 1 ? a[1].ToLowerInvariant() : "";
        var filter = a.Length > 2 ? a[2] : "";
        try
        {
            switch (sub)
            {
                case "ui": Ui(t); break;
                case "status": Status(t); break;
                case "items": Items(t, filter); break;
                case "sprites":
                    if (filter.Length == 0) { t.AddString("it dumpsprites sprites <filter>"); break; }
                    Sprites(t, filter);
                    break;
                // The screenshot delay is the third word, clamped to 0–60 seconds. If it is
                // missing or unreadable, the delay is 5 seconds.
                case "screen": Screen(t, a.Length > 2 && float.TryParse(a[2], out var sec) ? Mathf.Clamp(sec, 0, 60) : 5); break;
                default: t.AddString(Help); break;
            }
        }
        catch (Exception e)
        {
            t.AddString("Dump failed: " + e.Message);
            RootsModule.Log("dumpsprites: " + e);
        }
        return true;
    }

    // ---- universal sprite export ----

    private static string Folder(string name)
    {
        // Creates the subfolder on every call; Directory.CreateDirectory does nothing when the
        // folder already exists. Callers can therefore call Folder again just to get the path for
        // a message.
        string d = Path.Combine(Root, name);
        Directory.CreateDirectory(d);
        return d;
    }

    private static string Safe(string s)
    {
        // Replaces each character the OS forbids in file names with an underscore, then cuts the
        // result to 80 characters. The same name string therefore always maps to the same file
        // name, which CopyArea and Paste rely on to find each other's files.
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Length <= 80 ? s : s.Substring(0, 80);
    }

    /// Extracts the sprite pixel by pixel by drawing the rectangle into a temporary texture
    /// (works also with non-readable textures).
    private static bool Save(Sprite s, string folder, HashSet<string> used)
    {
        if (s == null || s.texture == null) return false;
        Rect r = s.textureRect;
        int w = (int)r.width, h = (int)r.height;
        if (w < 2 || h < 2 || w > 4096 || h > 4096) return false;
        string name = Safe(s.name);
        string n = name;
        // Adds a numeric suffix until the name is new within this export. Three sprites named
        // "icon" are saved as icon, icon_1 and icon_2.
        for (int k = 1; !used.Add(n); k++) n = name + "_" + k;
        Texture2D src = s.texture;
        // The temporary target has the size of the whole atlas texture, because the sprite's
        // textureRect is given in atlas pixel coordinates.
        RenderTexture rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        RenderTexture old = RenderTexture.active;
        try
        {
            // Blit copies the texture on the GPU, so the pixels can be read back even when the
            // texture is not CPU-readable. ReadPixels then reads from whichever RenderTexture is
            // active, which is why rt is made active first.
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            Texture2D pic = new Texture2D(w, h, TextureFormat.RGBA32, false);
            pic.ReadPixels(new Rect(r.x, r.y, w, h), 0, 0);
            pic.Apply();
            File.WriteAllBytes(Path.Combine(folder, n + ".png"), pic.EncodeToPNG());
            UnityEngine.Object.Destroy(pic);
            return true;
        }
        finally
        {
            // Restores the previously active render target and returns the temporary one to
            // Unity's pool, even when encoding or writing throws.
            RenderTexture.active = old;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    private static int SaveAll(IEnumerable<Sprite> sprites, string folder)
    {
        var used = new HashSet<string>();
        int n = 0;
        // Removes nulls and keeps the first sprite for each instance id, so a sprite used by many
        // UI images is written only once.
        foreach (var s in sprites.Where(x => x != null).GroupBy(x => x.GetInstanceID()).Select(g => g.First()))
        {
            if (n >= MaxFiles) break;
            // A failing sprite is logged and skipped so the remaining sprites are still exported.
            // Only true results count toward MaxFiles.
            try { if (Save(s, folder, used)) n++; }
            catch (Exception e) { RootsModule.Log("dumpsprites " + s.name + ": " + e.Message); }
        }
        return n;
    }

    private static string PathOf(Transform t)
    {
        string p = t.name;
        // Walks up to the scene root and builds a path like "Canvas/Panel/Icon".
        for (var x = t.parent; x != null; x = x.parent) p = x.name + "/" + p;
        return p;
    }

    private static void Ui(Terminal t)
    {
        string d = Folder("ui");
        var sb = new System.Text.StringBuilder();
        var sprites = new List<Sprite>();
        var fonts = new SortedDictionary<string, int>();
        // Keeps only top-level canvases that belong to a valid scene. FindObjectsOfTypeAll also
        // returns inactive objects and loaded assets, and the scene check drops the asset ones.
        var canvases = Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.isRootCanvas && c.gameObject.scene.IsValid()).ToList();
        sb.AppendLine("Root canvases: " + canvases.Count + "  (screen " + Screen_.W + "x" + Screen_.H + ")");
        int n = 0;
        foreach (var c in canvases)
        {
            sb.AppendLine().AppendLine("== CANVAS " + c.name + " mode " + c.renderMode + " scale " + c.scaleFactor + " active=" + c.gameObject.activeInHierarchy);
            foreach (var g in c.GetComponentsInChildren<Graphic>(true))
            {
                // The counter runs across all canvases. Once it passes 8000, every later canvas
                // still gets its header line but no graphics listed under it.
                if (n++ > 8000) break;
                var rt = g.rectTransform;
                sb.Append(g.gameObject.activeInHierarchy ? "  " : "  (off) ").Append(PathOf(g.transform)).Append(" [").Append(g.GetType().Name).Append("] size ").Append(Mathf.Round(rt.rect.width)).Append('x').Append(Mathf.Round(rt.rect.height)).Append(" color ").Append(ColorUtility.ToHtmlStringRGBA(g.color));
                // Image sprites are collected here and saved after the text file is written. Text
                // components instead add to a per-font tally, keyed by font name or "?" when the
                // font is missing.
                if (g is Image img && img.sprite != null)
                {
                    sb.Append(" sprite ").Append(img.sprite.name).Append(" ").Append(img.type).Append(" border ").Append(img.sprite.border);
                    sprites.Add(img.sprite);
                }
                else if (g is TMPro.TMP_Text tm)
                {
                    sb.Append(" font ").Append(tm.font ? tm.font.name : "?").Append(" size ").Append(tm.fontSize).Append(" text \"").Append((tm.text ?? "").Replace("\n", " ").Replace("\r", "")).Append('"');
                    // Counts one more use of this font name, starting at 1 the first time it is
                    // seen.
                    fonts[tm.font ? tm.font.name : "?"] = fonts.TryGetValue(tm.font ? tm.font.name : "?", out var fc) ? fc + 1 : 1;
                }
                else if (g is Text tx)
                {
                    sb.Append(" font ").Append(tx.font ? tx.font.name : "?").Append(" size ").Append(tx.fontSize).Append(" text \"").Append((tx.text ?? "").Replace("\n", " ").Replace("\r", "")).Append('"');
                    fonts[tx.font ? tx.font.name : "?"] = fonts.TryGetValue(tx.font ? tx.font.name : "?", out var fc) ? fc + 1 : 1;
                }
                sb.AppendLine();
            }
        }
        sb.AppendLine().AppendLine("== FONTS");
        foreach (var kv in fonts) sb.AppendLine("  " + kv.Key + " x" + kv.Value);
        File.WriteAllText(Path.Combine(Root, "ui-hierarchy.txt"), sb.ToString());
        int files = SaveAll(sprites, d);
        t.AddString("UI dump: hierarchy in " + Path.Combine(Root, "ui-hierarchy.txt") + ", " + files + " sprites in " + d);
    }

    private static class Screen_
    {
        internal static int W => UnityEngine.Screen.width;
        internal static int H => UnityEngine.Screen.height;
    }

    private static void Status(Terminal t)
    {
        if (!ObjectDB.instance) { t.AddString("Enter a world first."); return; }
        // Null status effects are filtered here. Null icons are dropped later by SaveAll, so a
        // count of files saved can be lower than the effect count.
        int n = SaveAll(ObjectDB.instance.m_StatusEffects.Where(s => s != null).Select(s => s.m_icon), Folder("status"));
        t.AddString("Status effect icons: " + n + " in " + Folder("status"));
    }

    private static void Items(Terminal t, string filter)
    {
        if (!ObjectDB.instance) { t.AddString("Enter a world first."); return; }
        var sprites = new List<Sprite>();
        foreach (var go in ObjectDB.instance.m_items)
        {
            var item = go ? go.GetComponent<ItemDrop>() : null;
            // Skips entries with no ItemDrop or no icons, and exports only the first icon of each
            // item. The filter is a case-insensitive substring match on the prefab name.
            if (item == null || item.m_itemData.m_shared.m_icons == null || item.m_itemData.m_shared.m_icons.Length == 0) continue;
            if (filter.Length > 0 && go.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
            var ic = item.m_itemData.m_shared.m_icons[0];
            if (ic != null) sprites.Add(ic);
        }
        int n = SaveAll(sprites, Folder("items"));
        // The note about the limit appears when more icons were collected than MaxFiles, because
        // SaveAll then stops at 600.
        t.AddString("Item icons: " + n + " in " + Folder("items") + (sprites.Count > MaxFiles ? " (limited to " + MaxFiles + "; use a filter)" : ""));
    }

    private static void Sprites(Terminal t, string filter)
    {
        // Searches all loaded Sprite objects, not just those in the scene. The found count can
        // therefore exceed the saved count when sprites are too small, too large, or past the file
        // limit.
        var found = Resources.FindObjectsOfTypeAll<Sprite>().Where(s => s && s.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        int n = SaveAll(found, Folder("sprites_" + Safe(filter)));
        t.AddString("Sprites matching '" + filter + "': " + found.Count + " found, " + n + " saved in " + Folder("sprites_" + Safe(filter)));
    }

    /// Bounds of the mesh in world coordinates.
    private static Bounds MeshBounds(Renderer r)
    {
        Mesh m = null;
        if (r is MeshRenderer) { var f = r.GetComponent<MeshFilter>(); m = f ? f.sharedMesh : null; }
        else if (r is SkinnedMeshRenderer sk) m = sk.sharedMesh;
        // Returns a zero-size box at the transform when there is no mesh. Every caller drops
        // zero-size bounds, so such renderers add nothing to the combined bounds.
        if (m == null) return new Bounds(r.transform.position, Vector3.zero);
        var b = m.bounds;
        bool first = true;
        Bounds res = default;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign for x, y and z, giving all eight corners of the
            // local box. For example, i = 5 (binary 101) is the corner (+x, −y, +z). Transforming
            // each corner into world space and enclosing them gives an axis-aligned box that still
            // contains a rotated mesh.
            Vector3 corner = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
            Vector3 w = r.transform.TransformPoint(corner);
            if (first) { res = new Bounds(w, Vector3.zero); first = false; } else res.Encapsulate(w);
        }
        return res;
    }

    /// Draws an entire location from its prefab: the mesh clusters as icons and a sheet, plus its tree, into a folder.
    private static void Location_(Terminal t, string name)
    {
        var zoneSys = ZoneSystem.instance;
        if (zoneSys == null) { t.AddString("Enter a world first."); return; }
        // Matches the location prefab name without regard to case. Only entries with a valid asset
        // reference are considered, because the prefab is loaded by that reference.
        var zl = zoneSys.m_locations.FirstOrDefault(l => l != null && l.m_prefab.IsValid && l.m_prefab.name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (zl == null)
        {
            // Suggests up to 12 names that contain the first four letters of the input, or the
            // whole input if it is four letters or fewer. "GoblinCamp9" would list every location
            // containing "gobl".
            t.AddString("No location '" + name + "'. Similar: " + string.Join(", ", zoneSys.m_locations.Where(l => l != null && l.m_prefab.IsValid && l.m_prefab.name.IndexOf(name.Length > 4 ? name.Substring(0, 4) : name, StringComparison.OrdinalIgnoreCase) >= 0).Select(l => l.m_prefab.name).Take(12)));
            return;
        }
        // The location prefab is an asset reference that has to be loaded before Asset returns the
        // GameObject.
        zl.m_prefab.Load();
        var prefab = zl.m_prefab.Asset;
        if (prefab == null) { t.AddString("Could not load " + name + "."); return; }
        Directory.CreateDirectory(Root);
        string folder = Folder("clusters_" + Safe(name));

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Location " + prefab.name + "  exterior radius " + (prefab.GetComponent<Location>() ? prefab.GetComponent<Location>().m_exteriorRadius : 0f));
        // Writes one indented line per transform with its local position and scale. Tags in the
        // line mark renderers (R), colliders (C), network views (NET), decay (WEAR) and build
        // pieces (PIECE). Recursion stops below depth 5, so deeper children are counted but not
        // listed.
        void Tree(Transform tr, int depth)
        {
            int render = tr.GetComponents<Renderer>().Length, col = tr.GetComponents<Collider>().Length;
            sb.Append(new string(' ', depth * 2)).Append(tr.name).Append("  pos ").Append(tr.localPosition.ToString("F1")).Append(" scale ").Append(tr.localScale.ToString("F1")).Append(render > 0 ? "  R" + render : "").Append(col > 0 ? "  C" + col : "").Append(tr.GetComponent<ZNetView>() ? "  NET" : "")
              .Append(tr.GetComponent<WearNTear>() ? "  WEAR" : "").Append(tr.GetComponent<Piece>() ? "  PIECE" : "")
              .Append(tr.childCount > 0 ? "  (" + tr.childCount + " children)" : "").AppendLine();
            if (depth < 5) foreach (Transform c in tr) Tree(c, depth + 1);
        }
        Tree(prefab.transform, 0);
        File.WriteAllText(Path.Combine(Root, "loc-" + Safe(name) + ".txt"), sb.ToString());

        // LOD:s should not be counted (each mesh twice).
        var skip = new HashSet<Renderer>();
        foreach (var lg in prefab.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lg.GetLODs();
            // LOD0 stays; every renderer in levels 1 and higher is put on the skip set.
            for (int i = 1; i < lods.Length; i++) foreach (var r in lods[i].renderers) if (r) skip.Add(r);
        }
        // Keeps only mesh and skinned renderers whose world bounds have a size. If none remain,
        // the location is assumed to be generated and the room export takes over.
        var items = prefab.GetComponentsInChildren<Renderer>(true).Where(r => r && !skip.Contains(r) && (r is MeshRenderer || r is SkinnedMeshRenderer)).Select(r => new { r, b = MeshBounds(r) }).Where(x => x.b.size.sqrMagnitude > 0).ToList();
        if (items.Count == 0) { Rooms_(t, prefab, name, folder); return; }

        // Group meshes whose bounds touch into clusters.
        var parent = Enumerable.Range(0, items.Count).ToArray();
        // Union-find lookup with path halving: each step points a node at its grandparent, so
        // repeated lookups get shorter.
        int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        for (int i = 0; i < items.Count; i++)
            for (int j = i + 1; j < items.Count; j++)
            {
                // Bounds within half a metre of each other count as touching.
                var ea = items[i].b; ea.Expand(0.5f);
                // Expanding only the first box by 0.5 m grows each side by 0.25 m. Two boxes up to
                // 0.25 m apart are therefore still joined.
                if (!ea.Intersects(items[j].b)) continue;
                int a = Find(i), b = Find(j);
                if (a != b) parent[a] = b;
            }
        // Single meshes with nothing touching them are dropped. Clusters are numbered from west to
        // east by the x of their first member, and that number is used for the list line, the PNG
        // name and the sheet cell.
        var groups = Enumerable.Range(0, items.Count).GroupBy(Find).Select(g => g.ToList()).Where(g => g.Count >= 2).OrderBy(g => items[g[0]].b.center.x).ToList();

        var data = new System.Text.StringBuilder();
        data.AppendLine("clusters of " + name + " (" + items.Count + " meshes): N  centre(x,y,z)  size(w,h,d)  meshes  names");
        // The meshes stand at world coordinates.
        // The icon draws them moved: horizontally to the centre of the cluster and down to its floor.
        string ParentName(int i) => items[i].r.transform.parent && items[i].r.transform.parent != prefab.transform ? items[i].r.transform.parent.name : items[i].r.name;
        var pics = new List<Texture2D>();
        // At most 48 clusters get a list line and an icon, even though the final message reports
        // the full group count.
        for (int n = 0; n < groups.Count && n < 48; n++)
        {
            var g = groups[n];
            var all = items[g[0]].b;
            foreach (int i in g) all.Encapsulate(items[i].b);
            var names = g.GroupBy(ParentName).OrderByDescending(x => x.Count()).Take(5).Select(x => x.Key + "x" + x.Count());
            data.Append(n).Append("  (").Append(all.center.x.ToString("F1")).Append(",").Append(all.center.y.ToString("F1")).Append(",").Append(all.center.z.ToString("F1")).Append(")  (")
                .Append(all.size.x.ToString("F1")).Append(",").Append(all.size.y.ToString("F1")).Append(",").Append(all.size.z.ToString("F1")).Append(")  ").Append(g.Count).Append("  ").Append(string.Join(", ", names)).AppendLine();
            List<Renderer> members = g.Select(i => items[i].r).ToList();
            Vector3 centre = all.center;
            // The callback builds fresh objects that share each mesh and its materials under the
            // object IconRender provides. The originals in the prefab are left in place.
            var pic = IconRender.RenderIcon(go =>
            {
                foreach (var r in members)
                {
                    Mesh m = r is MeshRenderer ? (r.GetComponent<MeshFilter>() ? r.GetComponent<MeshFilter>().sharedMesh : null) : (r as SkinnedMeshRenderer).sharedMesh;
                    if (!m) continue;
                    var o = new GameObject("m");
                    o.transform.SetParent(go.transform, false);
                    // Moves each mesh so the cluster's horizontal centre is at the origin and its
                    // lowest point is at height zero. The icon is then framed on the cluster
                    // rather than on the whole location.
                    o.transform.position = r.transform.position - new Vector3(centre.x, all.min.y, centre.z);
                    o.transform.rotation = r.transform.rotation;
                    o.transform.localScale = r.transform.lossyScale;
                    o.AddComponent<MeshFilter>().sharedMesh = m;
                    o.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                }
            }, 25, 22);
            // A failed render leaves no PNG and no sheet cell for this number. The number is still
            // used in the list, so sheet cells shift relative to the numbering.
            if (pic == null) continue;
            File.WriteAllBytes(Path.Combine(folder, n.ToString("00") + ".png"), pic.EncodeToPNG());
            pics.Add(pic);
        }
        File.WriteAllText(Path.Combine(Root, "loc-" + Safe(name) + "-clusters.txt"), data.ToString());
        if (pics.Count > 0)
        {
            // Six columns; the number of rows is rounded up. Thirteen icons give 3 rows on a
            // 1152×576 sheet.
            int cols = 6, rows = (pics.Count + cols - 1) / cols;
            var sheet = new Texture2D(cols * 192, rows * 192, TextureFormat.RGBA32, false);
            // Fills the whole sheet with the background colour first, so cells left without an
            // icon stay plain.
            sheet.SetPixels(Enumerable.Repeat(new Color(0.18f, 0.2f, 0.22f, 1), cols * 192 * rows * 192).ToArray());
            for (int n = 0; n < pics.Count; n++)
            {
                var pix = pics[n].GetPixels();
                // Blends each pixel over the background by its alpha, so transparent areas of an
                // icon show the sheet colour.
                for (int i = 0; i < pix.Length; i++) pix[i] = Color.Lerp(new Color(0.18f, 0.2f, 0.22f, 1), pix[i], pix[i].a);
                // Texture rows start at the bottom, so the row index is flipped to put icon 0 at
                // the top left. With 3 rows, icon 7 lands in column 1 at y = (3−1−1)×192 = 192.
                // The block write expects every icon to be 192×192.
                sheet.SetPixels((n % cols) * 192, (rows - 1 - n / cols) * 192, 192, 192, pix);
            }
            sheet.Apply();
            File.WriteAllBytes(Path.Combine(folder, "sheet.png"), sheet.EncodeToPNG());
            UnityEngine.Object.Destroy(sheet);
        }
        t.AddString("Location " + name + ": " + groups.Count + " clusters -> " + folder + " (sheet.png, one picture per number); tree in loc-" + Safe(name) + ".txt, list in loc-" + Safe(name) + "-clusters.txt");
    }

    /// Locations without meshes (built by a dungeon generator): draws the rooms of the generator's theme.
    private static void Rooms_(Terminal t, GameObject prefab, string name, string folder)
    {
        var dungeon = prefab.GetComponentInChildren<DungeonGenerator>(true);
        if (dungeon == null) { t.AddString(name + " has no meshes and no dungeon generator: nothing to show."); return; }
        var theme = dungeon.m_themes;
        // A room is included when its theme contains every flag of the generator's theme.
        var rooms = DungeonDB.GetRooms().Where(d => d.m_theme.HasFlag(theme)).ToList();

        var data = new System.Text.StringBuilder();
        data.AppendLine("rooms of " + name + " (generator theme " + theme + ", " + rooms.Count + " rooms, places " + dungeon.m_minRooms + "-" + dungeon.m_maxRooms + "): N  prefab  size(cells)  weight  flags  meshes  colliders  net  wear  top parts");
        var pics = new List<Texture2D>();
        int n = 0;
        foreach (var d in rooms)
        {
            // A room whose asset fails to load is skipped without a list line and without using up
            // a number.
            try { d.m_prefab.Load(); } catch (Exception) { continue; }
            var room_ = d.m_prefab.Asset;
            if (room_ == null) continue;
            var room = room_.GetComponent<Room>();
            var skip = new HashSet<Renderer>();
            foreach (var lg in room_.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = lg.GetLODs();
                for (int i = 1; i < lods.Length; i++) foreach (var r in lods[i].renderers) if (r) skip.Add(r);
            }
            var members = room_.GetComponentsInChildren<Renderer>(true).Where(r => r && !skip.Contains(r) && (r is MeshRenderer || r is SkinnedMeshRenderer)).ToList();
            // The bounds start from the first member with a size; any records whether one was
            // found. A room with no measurable mesh still gets a list line but no icon.
            Bounds all = default; bool any = false;
            foreach (var r in members)
            {
                var b = MeshBounds(r);
                if (b.size.sqrMagnitude <= 0) continue;
                if (!any) { all = b; any = true; } else all.Encapsulate(b);
            }
            // Counts only the direct children of the room prefab by name, and lists the six most
            // frequent ones.
            var names = room_.transform.Cast<Transform>().Select(c => c.name).GroupBy(x => x).OrderByDescending(g => g.Count()).Take(6).Select(g => g.Key + "x" + g.Count());
            // Each flag that is set adds one word; rooms without a Room component get an empty
            // flag field.
            string flags = room == null ? "" : ((room.m_entrance ? "entrance " : "") + (room.m_endCap ? "endcap " : "") + (room.m_divider ? "divider " : "") + (room.m_perimeter ? "perimeter " : ""));
            data.Append(n).Append("  ").Append(room_.name).Append("  ").Append(room != null ? room.m_size.ToString() : "?").Append("  ").Append(room != null ? room.m_weight : 0).Append("  ").Append(flags).Append(" ").Append(members.Count).Append("  ")
                .Append(room_.GetComponentsInChildren<Collider>(true).Length).Append("  ").Append(room_.GetComponentsInChildren<ZNetView>(true).Length).Append("  ").Append(room_.GetComponentsInChildren<WearNTear>(true).Length).Append("  ")
                .Append(string.Join(", ", names)).AppendLine();
            if (any)
            {
                var centre = all.center;
                var pic = IconRender.RenderIcon(go =>
                {
                    foreach (var r in members)
                    {
                        Mesh m = r is MeshRenderer ? (r.GetComponent<MeshFilter>() ? r.GetComponent<MeshFilter>().sharedMesh : null) : (r as SkinnedMeshRenderer).sharedMesh;
                        if (!m) continue;
                        var o = new GameObject("m");
                        o.transform.SetParent(go.transform, false);
                        // Places the room the same way as a cluster: its horizontal centre at the
                        // origin and its floor at height zero. The 35 and 25 given here differ
                        // from the 25 and 22 used for clusters.
                        o.transform.position = r.transform.position - new Vector3(centre.x, all.min.y, centre.z);
                        o.transform.rotation = r.transform.rotation;
                        o.transform.localScale = r.transform.lossyScale;
                        o.AddComponent<MeshFilter>().sharedMesh = m;
                        o.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                    }
                }, 35, 25);
                if (pic != null)
                {
                    // Room icons go into a "rooms" subfolder. The sheet goes in the location's
                    // folder as sheet.png, next to any cluster PNGs.
                    Directory.CreateDirectory(Path.Combine(folder, "rooms"));
                    File.WriteAllBytes(Path.Combine(folder, "rooms", n.ToString("00") + ".png"), pic.EncodeToPNG());
                    pics.Add(pic);
                }
            }
            // n counts only rooms that loaded, so list numbers and file names stay in step even
            // when a room has no icon.
            n++;
        }
        File.WriteAllText(Path.Combine(Root, "loc-" + Safe(name) + "-rooms.txt"), data.ToString());
        if (pics.Count > 0)
        {
            int cols = 6, rows = (pics.Count + cols - 1) / cols;
            var sheet = new Texture2D(cols * 192, rows * 192, TextureFormat.RGBA32, false);
            sheet.SetPixels(Enumerable.Repeat(new Color(0.18f, 0.2f, 0.22f, 1), cols * 192 * rows * 192).ToArray());
            for (int i = 0; i < pics.Count; i++)
            {
                var pix = pics[i].GetPixels();
                for (int j = 0; j < pix.Length; j++) pix[j] = Color.Lerp(new Color(0.18f, 0.2f, 0.22f, 1), pix[j], pix[j].a);
                sheet.SetPixels((i % cols) * 192, (rows - 1 - i / cols) * 192, 192, 192, pix);
            }
            sheet.Apply();
            File.WriteAllBytes(Path.Combine(folder, "sheet.png"), sheet.EncodeToPNG());
            UnityEngine.Object.Destroy(sheet);
        }
        t.AddString(name + " is built from " + rooms.Count + " rooms (" + theme + "): pictures in " + Path.Combine(folder, "rooms") + " and sheet.png; list in loc-" + Safe(name) + "-rooms.txt");
    }

    /// Stand in the camp: lists the networked objects nearby and, for those matching the filter, the buildings they form as positions, rotations and icons.
    private static void Near(Terminal t, float radius, string filter)
    {
        Player p = Player.m_localPlayer;
        if (!p) { t.AddString("Enter a world first."); return; }
        Vector3 o = p.transform.position;
        // Distance is measured on the ground plane only, so objects far above or below the player
        // still count. Characters and players are excluded, and so are views without a ZDO.
        var all = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => v && v.GetZDO() != null && !v.GetComponent<Character>() && !v.GetComponent<Player>() && Vector2.Distance(new Vector2(v.transform.position.x, v.transform.position.z), new Vector2(o.x, o.z)) <= radius).ToList();

        var sb = new System.Text.StringBuilder();
        sb.AppendLine("Networked objects within " + radius + " m of " + o.ToString("F0") + ": " + all.Count);
        // Groups by prefab name, with the most common first. Each line shows the nearest
        // instance's offset from the player and its collider count.
        foreach (var g in all.GroupBy(v => Utils.GetPrefabName(v.gameObject)).OrderByDescending(x => x.Count()))
        {
            var v = g.OrderBy(x => (x.transform.position - o).sqrMagnitude).First();
            sb.AppendLine("  " + g.Key + " x" + g.Count() + "  nearest " + (v.transform.position - o).ToString("F1") + (v.GetComponent<WearNTear>() ? "  WEAR" : "") + (v.GetComponent<Piece>() ? "  PIECE" : "") + "  colliders " + v.GetComponentsInChildren<Collider>(true).Length);
        }

        // Only objects whose prefab name contains the filter are grouped into buildings.
        // CollectPiece returns null when an object has no mesh with a size, and the Where drops
        // those.
        var sel = all.Where(v => Utils.GetPrefabName(v.gameObject).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        var data = sel.Select(v =>
        {
            var rends = new List<Renderer>();
            var b = CollectPiece(v, rends);
            return new { v, rends, b };
        }).Where(x => x.b != null).ToList();
        // Same union-find as in the location export, with nodes at indices into data.
        var parent = Enumerable.Range(0, data.Count).ToArray();
        int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
        for (int i = 0; i < data.Count; i++)
            for (int j = i + 1; j < data.Count; j++)
            {
                // Expanding by 0.6 m grows each side by 0.3 m, so pieces up to 0.3 m apart join
                // the same group.
                var ea = data[i].b.Value; ea.Expand(0.6f);
                // 0.6 m: two walls of the same structures at most.
                if (!ea.Intersects(data[j].b.Value)) continue;
                int a = Find(i), b = Find(j);
                if (a != b) parent[a] = b;
            }
        // Groups are numbered by how close their first member is to the player. Single pieces also
        // form groups here, unlike the location clusters.
        var groups = Enumerable.Range(0, data.Count).GroupBy(Find).Select(g => g.ToList()).OrderBy(g => (data[g[0]].v.transform.position - o).sqrMagnitude).ToList();
        string folder = Folder("near");
        var scale = new List<Texture2D>();

        sb.AppendLine().AppendLine("Buildings made of '" + filter + "' objects (" + sel.Count + " objects, " + groups.Count + " groups); members: prefab  position  rotation(euler)  scale  relative to the centre of the group, floor level 0");
        // Only the first 40 groups get a text block and an icon.
        for (int i = 0; i < groups.Count && i < 40; i++)
        {
            var g = groups[i];
            var groupBounds = data[g[0]].b.Value;
            foreach (int k in g) groupBounds.Encapsulate(data[k].b.Value);
            sb.AppendLine().Append("[").Append(i).Append("] ").Append(g.Count).Append(" objects, size (").Append(groupBounds.size.x.ToString("F1")).Append(",").Append(groupBounds.size.y.ToString("F1")).Append(",").Append(groupBounds.size.z.ToString("F1")).Append("), ").Append((groupBounds.center - o).ToString("F0")).Append(" from you").AppendLine();
            // The reference point is the group's horizontal centre at the lowest point of its
            // bounds. Member positions are written relative to it, so a floor level of 0 matches
            // the header.
            var centre = new Vector3(groupBounds.center.x, groupBounds.min.y, groupBounds.center.z);
            foreach (int k in g)
            {
                var v = data[k].v;
                // Member positions are relative to that reference point, while rotation and scale
                // are the world values of the object.
                var rel = v.transform.position - centre;
                sb.Append("   ").Append(Utils.GetPrefabName(v.gameObject)).Append("  ").Append(rel.ToString("F2")).Append("  ").Append(v.transform.eulerAngles.ToString("F1")).Append("  ").Append(v.transform.lossyScale.ToString("F2")).Append(v.GetComponent<WearNTear>() ? "  WEAR" : "").AppendLine();
            }
            // The icon draws the pieces relative to the centre of the group at floor level.
            List<Renderer> members = g.SelectMany(k => data[k].rends).ToList();
            var pic = IconRender.RenderIcon(go =>
            {
                foreach (var r in members)
                {
                    Mesh m = r is MeshRenderer ? (r.GetComponent<MeshFilter>() ? r.GetComponent<MeshFilter>().sharedMesh : null) : (r as SkinnedMeshRenderer).sharedMesh;
                    if (!m) continue;
                    var meshObject = new GameObject("m");
                    meshObject.transform.SetParent(go.transform, false);
                    // Unlike the location export, the whole reference point is subtracted, height
                    // included, because centre already holds the floor height.
                    meshObject.transform.position = r.transform.position - centre;
                    meshObject.transform.rotation = r.transform.rotation;
                    meshObject.transform.localScale = r.transform.lossyScale;
                    meshObject.AddComponent<MeshFilter>().sharedMesh = m;
                    meshObject.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                }
            }, 25, 22);
            if (pic != null)
            {
                File.WriteAllBytes(Path.Combine(folder, i.ToString("00") + ".png"), pic.EncodeToPNG());
                scale.Add(pic);
            }
            else scale.Add(null);
        }
        File.WriteAllText(Path.Combine(Root, "near.txt"), sb.ToString());
        // All group icons on one sheet; a missing icon leaves its cell empty.
        int cols = 6, rows = Math.Max(1, (scale.Count + cols - 1) / cols);
        var sheet = new Texture2D(cols * 192, rows * 192, TextureFormat.RGBA32, false);
        sheet.SetPixels(Enumerable.Repeat(new Color(0.18f, 0.2f, 0.22f, 1), cols * 192 * rows * 192).ToArray());
        for (int i = 0; i < scale.Count; i++)
        {
            if (scale[i] == null) continue;
            var pix = scale[i].GetPixels();
            for (int j = 0; j < pix.Length; j++) pix[j] = Color.Lerp(new Color(0.18f, 0.2f, 0.22f, 1), pix[j], pix[j].a);
            sheet.SetPixels((i % cols) * 192, (rows - 1 - i / cols) * 192, 192, 192, pix);
        }
        sheet.Apply();
        File.WriteAllBytes(Path.Combine(folder, "sheet.png"), sheet.EncodeToPNG());
        UnityEngine.Object.Destroy(sheet);
        t.AddString("Near " + radius + " m: " + all.Count + " objects, " + groups.Count + " '" + filter + "' groups -> " + Path.Combine(Root, "near.txt") + " and " + folder + "\\sheet.png");
    }

    /// Mesh renderers of one networked object (without the coarser LOD levels) and their combined world bounds.
    internal static Bounds? CollectPiece(ZNetView v, List<Renderer> rends)
    {
        // LOD1 and higher are coarser versions of the same meshes: counted, they draw the pieces double.
        var skip = new HashSet<Renderer>();
        foreach (var lg in v.GetComponentsInChildren<LODGroup>(true))
        {
            var lods = lg.GetLODs();
            for (int i = 1; i < lods.Length; i++) foreach (var r in lods[i].renderers) if (r) skip.Add(r);
        }
        Bounds? b = null;
        foreach (var r in v.GetComponentsInChildren<Renderer>(true))
        {
            if (!r || skip.Contains(r)) continue;
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
            // A renderer is added to the list before its size is checked, so renderers without
            // measurable bounds are still drawn later; only the bounds leave them out.
            rends.Add(r);
            var rb = MeshBounds(r);
            if (rb.size.sqrMagnitude <= 0) continue;
            // Bounds is a struct, so the nullable's value is copied, enlarged and stored back.
            if (b == null) b = rb; else { var bb = b.Value; bb.Encapsulate(rb); b = bb; }
        }
        return b;
    }

    /// Collects the saved objects around a point and writes them to a text file:
    /// one line per piece - prefab, position relative to the centre, rotation and scale.
    /// Paste places the text back into the world.
    private static void CopyArea(Terminal t, string name, Vector3 centre, float radius, string filter)
    {
        // All three game singletons are needed: ZDOs for saved objects, ZNetScene for their
        // prefabs, and ZoneSystem for the zone of the centre.
        if (ZDOMan.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null) { t.AddString("Enter a world first."); return; }
        var zdos = new List<ZDO>();
        // Collects the saved objects of the sectors around the zone that holds the centre. The
        // radius test below then narrows them to the requested area.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(2, 0, true), zdos, null);
        var keep = new List<(string, ZDO)>();
        var skipped = new SortedDictionary<string, int>();
        foreach (var zdo in zdos)
        {
            var p = zdo.GetPosition() - centre;
            // The area is a cylinder: horizontal distance up to the radius and height difference
            // up to the radius. With radius 15, an object 10 m away and 16 m higher is skipped.
            if (new Vector2(p.x, p.z).magnitude > radius || Mathf.Abs(p.y) > radius) continue;
            var prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            string n = prefab.name;
            // Creatures, items, pickables, trees, logs, location proxies, names starting with '_' and names outside the filter are left out.
            if (prefab.GetComponent<Character>() || prefab.GetComponent<ItemDrop>() || prefab.GetComponent<Pickable>() || prefab.GetComponent<TreeBase>() || prefab.GetComponent<TreeLog>() || prefab.GetComponent<LocationProxy>() || n.StartsWith("_") || (filter.Length > 0 && n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0))
            {
                // Counts each left-out prefab name, so the empty-result message can show some
                // names and the summary can give a total.
                skipped[n] = skipped.TryGetValue(n, out int c) ? c + 1 : 1;
                continue;
            }
            keep.Add((n, zdo));
        }
        if (keep.Count == 0)
        {
            t.AddString("No saved objects within " + radius + " m of " + centre.ToString("F0") + (skipped.Count > 0 ? " (skipped: " + string.Join(", ", skipped.Keys.Take(8)) + ")" : "") + ". Check the coordinates or enlarge the radius.");
            return;
        }
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# copy " + name + "  centre " + centre.x.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " " + centre.y.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + " " + centre.z.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + "  radius " + radius + "  parts " + keep.Count);
        sb.AppendLine("# prefab<TAB>x y z (relative to the centre)<TAB>rotation x y z w<TAB>scale x y z");
        // Writes at most three decimals in invariant format, dropping trailing zeros: 1.23456
        // becomes "1.235" and 2.0 becomes "2". Parse reads the same format back.
        string F(float v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        // Lines are sorted by prefab name and then by x. The output is ordered, so two copies of
        // the same area give comparable files.
        foreach (var (prefab, zdo) in keep.OrderBy(x => x.Item1).ThenBy(x => x.Item2.GetPosition().x))
        {
            var p = zdo.GetPosition() - centre;
            var r = zdo.GetRotation();
            // A missing scale value is treated as 1. A stored zero vector is also turned into 1 so
            // the pasted parts are not collapsed to nothing.
            var s = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.one);
            if (s == Vector3.zero) s = Vector3.one;
            sb.AppendLine(prefab + "\t" + F(p.x) + " " + F(p.y) + " " + F(p.z) + "\t" + F(r.x) + " " + F(r.y) + " " + F(r.z) + " " + F(r.w) + "\t" + F(s.x) + " " + F(s.y) + " " + F(s.z));
        }
        Directory.CreateDirectory(Root);
        // The file name comes from Safe(name), the same path Paste builds, so a copy saved as
        // "hut" is found by "it paste hut".
        string file = Path.Combine(Root, "copy-" + Safe(name) + ".txt");
        File.WriteAllText(file, sb.ToString());
        string summary = string.Join(", ", keep.GroupBy(x => x.Item1).OrderByDescending(g => g.Count()).Take(10).Select(g => g.Key + " x" + g.Count()));
        t.AddString("Saved " + keep.Count + " objects to " + file + ": " + summary + (skipped.Count > 0 ? "  (left out: creatures, items, plants, trees: " + skipped.Values.Sum() + ")" : ""));
    }

    /// <summary>
    /// Root objects of every paste made since the last clear. They live only in memory, and clear
    /// destroys them.
    /// </summary>
    private static readonly List<GameObject> Pasted = new List<GameObject>();
    /// <summary>
    /// Splits on single spaces and parses each number in invariant format. A malformed number
    /// throws, and Command catches and reports it.
    /// </summary>
    internal static float[] Parse(string s) => s.Split(' ').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    /// Places a saved copy in front of you under one parent object, resting on the ground.
    /// The copies are not saved with the world; 'it paste clear' removes them.
    private static void Paste(Terminal t, string name, float distance)
    {
        // Destroys each root that still exists. The count reported is taken before the list is
        // emptied, so it includes roots that were already gone.
        if (name == "clear")
        {
            foreach (var o in Pasted) if (o) UnityEngine.Object.Destroy(o);
            t.AddString("Removed " + Pasted.Count + " pasted copies.");
            Pasted.Clear();
            return;
        }
        Player p = Player.m_localPlayer;
        if (!p || !ZNetScene.instance) { t.AddString("Enter a world first."); return; }
        string file = Path.Combine(Root, "copy-" + Safe(name) + ".txt");
        if (!File.Exists(file)) { t.AddString("No " + file + " (it copyarea first)."); return; }

        // The forward direction is flattened to the ground plane and normalised, so looking up or
        // down does not move the copy off the ground.
        Vector3 fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
        Vector3 pos = p.transform.position + fwd * distance;
        pos.y = ZoneSystem.instance.GetGroundHeight(pos);
        var root = new GameObject("DrariNor paste " + name);
        root.transform.position = pos;
        // Rotating the root to face back along the flattened forward direction turns the copy
        // toward the player. All parts are placed in root-local space, so they turn with it.
        root.transform.rotation = Quaternion.LookRotation(-fwd); // in front and facing you

        int made = 0, unknown = 0;
        var unknownNames = new HashSet<string>();
        // The network initialisation is disabled while instantiating, so the copies don't register as networked objects.
        ZNetView.m_forceDisableInit = true;
        try
        {
        foreach (string line in File.ReadAllLines(file))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            var f = line.Split('\t');
            // Each line needs prefab, position, rotation and scale separated by tabs. The three
            // number fields must hold three, four and three values, as CopyArea writes them.
            if (f.Length < 4) continue;
            GameObject prefab = ZNetScene.instance.GetPrefab(f[0]);
            // Prefab names the scene does not know are counted and listed in the final message
            // instead of stopping the paste.
            if (prefab == null) { unknown++; unknownNames.Add(f[0]); continue; }
            var pc = Parse(f[1]); var rc = Parse(f[2]); var sc = Parse(f[3]);
            var o = UnityEngine.Object.Instantiate(prefab, root.transform, false);
            o.transform.localPosition = new Vector3(pc[0], pc[1], pc[2]);
            o.transform.localRotation = new Quaternion(rc[0], rc[1], rc[2], rc[3]);
            o.transform.localScale = new Vector3(sc[0], sc[1], sc[2]);
            made++;
        }
        }
        finally { global::ZNetView.m_forceDisableInit = false; }
        // Strip the game behaviour: decay (WearNTear), destruction (Destructible), build piece (Piece) and the ZNetView.
        foreach (var w in root.GetComponentsInChildren<WearNTear>(true)) UnityEngine.Object.DestroyImmediate(w);
        // DestroyImmediate removes the components at once. The bounds pass below and the following
        // strip loops then see the objects without them.
        foreach (var d in root.GetComponentsInChildren<Destructible>(true)) UnityEngine.Object.DestroyImmediate(d);
        foreach (var pc in root.GetComponentsInChildren<Piece>(true)) UnityEngine.Object.DestroyImmediate(pc);
        foreach (var v in root.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(v);

        // Lift the model so its lowest mesh sits just above the ground height of the chosen place.
        Bounds? all = null;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are skipped because their bounds are not mesh bounds. For other
            // renderers, MeshBounds gives zero size when no mesh is found, and those are dropped.
            if (r is ParticleSystemRenderer) continue;
            var b = MeshBounds(r);
            if (b.size.sqrMagnitude <= 0) continue;
            if (all == null) all = b; else { var a = all.Value; a.Encapsulate(b); all = a; }
        }
        // Moves the root up or down so the lowest mesh sits 0.02 m above the ground height sampled
        // at the paste point. Ground at 30 and lowest mesh at 29.5 give a lift of 0.52 m.
        if (all != null) root.transform.position += Vector3.up * (pos.y - all.Value.min.y + 0.02f);

        Pasted.Add(root);
        t.AddString("Pasted " + name + ": " + made + " parts, " + distance.ToString("0") + " m in front of you" + (unknown > 0 ? "; unknown prefabs left out: " + string.Join(", ", unknownNames) : "") + ".  it paste clear removes it.");
    }

    private static void Screen(Terminal t, float seconds)
    {
        // The file name uses the hour, minute and second, so two shots taken in the same second
        // would share a name.
        string file = Path.Combine(Root, "screen-" + DateTime.Now.ToString("HHmmss") + ".png");
        Directory.CreateDirectory(Root);
        // The capture runs as a coroutine on the module's host object. This command returns at
        // once, and the console can be closed before the shot is taken.
        RootsModule.Host.StartCoroutine(Shoot(file, seconds));
        t.AddString("Screenshot in " + seconds.ToString("0") + " s: close the console and open what you want to see. File: " + file);
    }

    private static System.Collections.IEnumerator Shoot(string file, float seconds)
    {
        yield return new WaitForSeconds(seconds);
        // Waiting for the end of the frame makes ReadPixels read the finished screen image instead
        // of a frame still being drawn.
        yield return new WaitForEndOfFrame();
        var pic = new Texture2D(UnityEngine.Screen.width, UnityEngine.Screen.height, TextureFormat.RGB24, false);
        // With no RenderTexture active, ReadPixels copies the whole screen, from the bottom-left
        // corner at the current resolution.
        pic.ReadPixels(new Rect(0, 0, pic.width, pic.height), 0, 0);
        pic.Apply();
        File.WriteAllBytes(file, pic.EncodeToPNG());
        UnityEngine.Object.Destroy(pic);
        RootsModule.Log("Screenshot saved: " + file);
    }
}
