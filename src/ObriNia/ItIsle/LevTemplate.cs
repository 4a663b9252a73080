using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ObriNia.Dungeons;
using ObriNia.Sea;
using UnityEngine;

namespace ObriNia.ItIsle
{
    /// <summary>
    /// One island, as written in the file. It is the same format as
    /// the islands the mod already has, and read the same way.
    /// </summary>
    internal sealed class LevTemplate
    {
        /// <summary>
        /// A height cell holding this value has no ground under it, so Height and Paint both report
        /// false wherever such a cell is touched.
        /// </summary>
        const short None = short.MinValue;

        internal readonly List<StampPiece> Pieces = new List<StampPiece>();
        /// <summary>The sea level the island sits on, as it was written.</summary>
        internal float Sunk = 9.4f;
        /// <summary>The world seed the terrain was written with. The
        /// elevation below goes with it: the slope of the land keeps the real
        /// world's seed, so the ground has the same relief as the other
        /// islands the game has made. Of an island written before that, it
        /// holds another world; nothing is done with it.</summary>
        internal int Seed;
        /// <summary>The shape the file was written with. An island written
        /// before the file had a shape says none; and the file has had one
        /// since the shape was written.</summary>
        private int shapeVersion;
        /// <summary>The file as it was read, packed.</summary>
        internal byte[] Packed;
        /// <summary>
        /// Until an H line sets it, the grid is taken as 225 cells a side (112 * 2 + 1).
        /// </summary>
        private int Half = 112;
        private short[] heights;
        private byte[] paint;

        /// <summary>What the file holds, as it was written, and what it
        /// holds now are two things. The castle's own code can be changed:
        /// change what a building is and there are islands in the world lying
        /// as the new code does not know what to do with them. The ground has
        /// passed two such changes already. This makes that count, so the
        /// watch can put a wrong island right: when the castle has come to
        /// look different from it in the world. A file that does not know the
        /// shape it was written with is too old to say, and is left alone.</summary>
        internal bool Old(LevLayout layout) => shapeVersion > 0 && shapeVersion < layout.ShapeVersion;

        /// <summary>Reads the island the mod wrote into the files when it was
        /// built. What this returns is not edited.</summary>
        internal static LevTemplate Read(LevLayout layout)
        {
            var from = typeof(LevTemplate).Assembly;
            string name = "ImmersiveTrader.Dens." + layout.File;
            try
            {
                // When the resource is not there, Open gives null and the island is not read.
                // Nothing is logged for that case.
                using (System.IO.Stream src = ImmersiveTrader.Packed.Open(from, name))
                {
                    if (src == null)
                    {
                        return null;
                    }
                    var buffer = new System.IO.MemoryStream();
                    src.CopyTo(buffer);
                    // The resource bytes are compressed here so that Packed keeps the compressed
                    // form. Unpack decompresses them straight away.
                    return Unpack(Utils.Compress(buffer.ToArray()), layout);
                }
            }
            catch (Exception exception)
            {
                Host.Log.LogError("lev castle: the written island " + name
                    + " could not be read: " + exception.Message);
                // A bad number or bad base64 in the file throws inside Unpack and ends up here, so
                // the whole island is dropped.
                return null;
            }
        }

        /// <summary>An island out of its file.</summary>
        internal static LevTemplate Unpack(byte[] packed, LevLayout layout)
        {
            string text = Encoding.UTF8.GetString(Utils.Decompress(packed));
            // The chambers were carved into the written ground: the island
            // shipped to players is read once more, here, and never written to
            // again. What comes out of it is what players build on.
            if (ReferenceEquals(layout, LevLayout.Mistvale))
            {
                string carved = LevMistvaleGallery.Clean(text);
                // Packed is packed again only when Clean returned a new string. Packed then always
                // matches the text the pieces are read from.
                if (!ReferenceEquals(carved, text))
                {
                    packed = Utils.Compress(Encoding.UTF8.GetBytes(carved));
                }
                text = carved;
            }
            var template = new LevTemplate { Packed = packed };
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                // Blank lines and lines starting with '#' are skipped.
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }
                string[] cut = line.Split(';');
                if (cut[0] == "seed")
                {
                    template.Seed = int.Parse(cut[1], CultureInfo.InvariantCulture);
                }
                else if (cut[0] == "sunk")
                {
                    template.Sunk = N(cut[1]);
                }
                else if (cut[0] == "shape")
                {
                    template.shapeVersion = int.Parse(cut[1], CultureInfo.InvariantCulture);
                }
                else if (cut[0] == "P" && cut.Length >= 13)
                {
                    template.Pieces.Add(new StampPiece
                    {
                        Prefab = Host.Id(cut[1]),
                        Position = new Vector3(N(cut[2]), N(cut[3]), N(cut[4])),
                        Rotation = new Quaternion(N(cut[5]), N(cut[6]), N(cut[7]), N(cut[8])),
                        Health = N(cut[9]),
                        Scale = new Vector3(N(cut[10]), N(cut[11]), N(cut[12])),
                    });
                }
                else if (cut[0] == "H")
                {
                    byte[] raw2 = System.Convert.FromBase64String(cut[1]);
                    // Each height takes two bytes on a square grid. For example, 101250 bytes
                    // gives a side of 225 and a Half of 112. Any other length leaves heights null.
                    int side = Mathf.RoundToInt(Mathf.Sqrt(raw2.Length / 2f));
                    if (side > 1 && side * side * 2 == raw2.Length)
                    {
                        template.Half = (side - 1) / 2;
                        template.heights = new short[side * side];
                        Buffer.BlockCopy(raw2, 0, template.heights, 0, raw2.Length);
                    }
                }
                else if (cut[0] == "M")
                {
                    byte[] raw2 = System.Convert.FromBase64String(cut[1]);
                    // This holds 4 bytes per cell. It is measured against Side as it stands when
                    // the line is read, so an M line written before its H line is checked against
                    // the default side of 225.
                    template.paint = raw2.Length == template.Side * template.Side * 4
                        ? raw2 : null;
                }
            }
            return template;
        }

        private static float N(string s)
            => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static string T(float v)
            => v.ToString("0.####", CultureInfo.InvariantCulture);

        private int Side => Half * 2 + 1;

        /// <summary>The ground of the island at a point of its own axes,
        /// from the written grid, bilinearly. False off it.</summary>
        internal bool Height(float x, float z, out float height)
        {
            height = 0f;
            if (heights == null)
            {
                return false;
            }
            // The island's own axes are centred, so x = -Half falls on column 0.
            float ix = x + Half;
            float iz = z + Half;
            // The upper bound is Side - 1 because the blend also reads the next column and row.
            if (ix < 0f || iz < 0f || ix >= Side - 1 || iz >= Side - 1)
            {
                return false;
            }
            int cx = (int)ix;
            int cz = (int)iz;
            float tx = ix - cx;
            float tz = iz - cz;
            short h00 = heights[cz * Side + cx];
            short h10 = heights[cz * Side + cx + 1];
            short h01 = heights[(cz + 1) * Side + cx];
            short h11 = heights[(cz + 1) * Side + cx + 1];
            if (h00 == None || h10 == None || h01 == None || h11 == None)
            {
                return false;
            }
            float low = Mathf.Lerp(h00, h10, tx);
            float high = Mathf.Lerp(h01, h11, tx);
            // Stored heights are in hundredths. A stored 1250 gives 12.5.
            height = Mathf.Lerp(low, high, tz) * 0.01f;
            return true;
        }

        /// <summary>The colour the written ground has at a point of its own
        /// axes. False off the island.</summary>
        internal bool Paint(float x, float z, out Color color)
        {
            color = default;
            if (paint == null || heights == null)
            {
                return false;
            }
            // Paint takes the nearest cell rather than blending, so its bound is the full Side.
            int ix = Mathf.RoundToInt(x + Half);
            int iz = Mathf.RoundToInt(z + Half);
            if (ix < 0 || iz < 0 || ix >= Side || iz >= Side)
            {
                return false;
            }
            // A coloured cell with no ground under it still counts as off the island.
            if (heights[iz * Side + ix] == None)
            {
                return false;
            }
            int at = (iz * Side + ix) * 4;
            // Each cell is four bytes in the order r, g, b, a.
            color = new Color32(paint[at], paint[at + 1], paint[at + 2], paint[at + 3]);
            return true;
        }
    }
}
