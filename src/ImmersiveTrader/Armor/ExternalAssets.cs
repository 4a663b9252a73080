using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ImmersiveTrader.Armor
{
    // Asset bundles ship inside the assembly as embedded resources and are loaded from a stream.
    internal static class ExternalAssets
    {
        private static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();
        /// <summary>
        /// Each stream handed to AssetBundle.LoadFromStream is held here and never disposed,
        /// because the bundle reads from it after the load returns.
        /// </summary>
        private static readonly List<Stream> streams = new List<Stream>(); // kept alive for the session

        private const string Prefix = "ImmersiveTrader.Armor.bundles.";

        internal static Stream Open(string file)
        {
            // Resource names are the prefix plus the bare file name, so callers pass only the file
            // name, e.g. "tdl_frostguard".
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(Prefix + file);
            if (s == null)
            {
                throw new FileNotFoundException("missing embedded asset bundle " + file);
            }

            return s;
        }

        // Every embedded resource ending in the suffix, as bare file names.
        internal static IEnumerable<string> Names(string suffix)
        {
            return Assembly.GetExecutingAssembly().GetManifestResourceNames()
                .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(suffix, StringComparison.Ordinal))
                .Select(n => n.Substring(Prefix.Length))
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        internal static string Text(string file)
        {
            // Only for one-off reads: this stream is disposed here, unlike the ones kept for
            // bundles.
            using (Stream s = Open(file))
            using (StreamReader r = new StreamReader(s))
            {
                return r.ReadToEnd();
            }
        }

        // Load-or-reuse, keyed by bundle name.
        internal static AssetBundle Bundle(string file)
        {
            // A cached entry whose bundle has been unloaded compares equal to null under Unity's
            // rules, so it falls through and is looked up again.
            if (loaded.TryGetValue(file, out AssetBundle had) && had != null)
            {
                return had;
            }

            // Already resident under the same name? Reuse it rather than loading a second copy.
            foreach (AssetBundle resident in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (resident != null && resident.name == file)
                {
                    loaded[file] = resident;
                    return resident;
                }
            }

            return Load(file);
        }

        // Finds an already loaded bundle by one of its assets instead of by name; loads it otherwise.
        internal static AssetBundle File(string file, string probe = null)
        {
            if (loaded.TryGetValue(file, out AssetBundle found) && found != null)
            {
                return found;
            }

            // Without a probe asset there is no way to recognise a resident bundle, so a fresh
            // load is attempted.
            if (!string.IsNullOrEmpty(probe))
            {
                foreach (AssetBundle resident in AssetBundle.GetAllLoadedAssetBundles())
                {
                    try
                    {
                        // Probing an unloaded or unsuitable bundle can throw; such bundles are
                        // skipped so the search goes on.
                        if (resident != null && resident.LoadAsset<UnityEngine.Object>(probe) != null)
                        {
                            loaded[file] = resident;
                            return resident;
                        }
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            return Load(file);
        }

        private static AssetBundle Load(string file)
        {
            // Open throws when the resource is missing, so a null bundle below means the bytes
            // were present but unreadable.
            Stream s = Open(file);
            streams.Add(s);
            AssetBundle bundle = AssetBundle.LoadFromStream(s);
            if (bundle == null)
            {
                throw new InvalidDataException("cannot load asset bundle " + file);
            }

            loaded[file] = bundle;
            return bundle;
        }

        // The raw bytes of a data blob stored as a TextAsset in the bundle.
        internal static byte[] Blob(AssetBundle bundle, string asset)
        {
            TextAsset data = bundle.LoadAsset<TextAsset>(asset);
            // Null rather than an exception, so the caller decides whether a missing blob is
            // fatal.
            return data == null ? null : data.bytes;
        }
    }
}
