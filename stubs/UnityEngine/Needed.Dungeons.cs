// Stand-in for Unity's AssetBundle loading (UnityEngine.AssetBundleModule), the part the dungeon creature pipeline
// rests on: a bundle file that is a zip archive holds its assets as entries (text entries are TextAssets with their
// text, the others blank objects of the type their extension names); any other bundle file holds only blanks.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public partial class AssetBundle
    {
        AssetBundle Read(byte[] binary)
        {
            if (binary == null || binary.Length < 4 || binary[0] != 'P' || binary[1] != 'K') return this;
            using var zip = new ZipArchive(new MemoryStream(binary), ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                string ext = Path.GetExtension(entry.Name).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(entry.Name);
                Type type = ext == ".json" || ext == ".txt" || ext == ".bytes" ? typeof(TextAsset) : ext == ".anim" ? typeof(AnimationClip)
                    : ext == ".png" ? typeof(Texture2D) : ext == ".mat" ? typeof(Material) : typeof(GameObject);
                Object o;
                if (type == typeof(TextAsset)) using (var r = new StreamReader(entry.Open())) o = new TextAsset(r.ReadToEnd()) { name = name };
                else o = Blank(type, name);
                m_assets[type.FullName + ":" + name.ToLowerInvariant()] = o;
            }
            return this;
        }
    }
}
