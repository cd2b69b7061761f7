/*
 * Makes one Sprite per item id on first request and keeps it. Block items copy the pixels of their
 * block's side face. Other items get an 8x8 drawing picked from the Pictures text, coloured from
 * Colours or, failing that, from a hash of the id. The static constructor turns Pictures into a
 * name-to-picture map before Get or Draw can read it.
 */
using System.Collections.Generic;
using Stratum.Core;
using UnityEngine;

namespace Stratum.Game
{
    /// <summary>
    /// A picture for every item, made once: a block shows its face, anything else a small drawing of its kind
    /// in the colour of what it is made of.
    /// </summary>
    public static class Icons
    {
        // 8x8, top row first: # the item's colour, + its shade, o a light glint, | a wooden handle. Names before ':' share a picture.
        static readonly string[] Pictures =
        {
            "pickaxe: ..####../.#...##./......##/.....|.#/....|..#/...|..../..|...../.|......",
            "axe: ......../....##../...####./...|###./..|.##../.|....../|......./........",
            "shovel: ......##/.....###/.....##./....|.../...|..../..|...../.|....../|.......",
            "sword: .......#/......##/.....##./.#..##../..###.../..|#..../.|..#.../|.......",
            "hoe: ......../..####../.....#../....|.../...|..../..|...../.|....../|.......",
            "shears: #......#/.#....#./..#..#../...##.../..+..+../.+.++.+./.+.++.+./..+..+..",
            "bow: ...##o../..#..o../.#...o../.#...o../.#...o../.#...o../..#..o../...##o..",
            "arrow: .....###/......##/.....|.#/....|.../...|..../o.|...../.o....../o.o.....",
            "helmet: ......../..####../.######./.######./.##..##./.#....#./......../........",
            "chestplate: ##....##/########/########/.######./.######./.######./.######./........",
            "leggings: .######./.######./.##..##./.##..##./.##..##./.##..##./.##..##./........",
            "boots: ......../......../.##..##./.##..##./.##..##./###.###./###.###./........",
            "ingot: ......../......../..####o./.####o+./#####++./#####+../......../........",
            "diamond jade shard ember: ......../..####../.#o##+#./#o####+#/.######./..####../...##.../........",
            "stick bone string feather: .......#/......#./.....#../....#.../...#..../..#...../.#....../#.......",
            "paper book map: .######./.#++++#./.######./.#++++#./.######./.#++++#./.######./........",
            "compass clock: ..####../.#oooo#./#oo+ooo#/#ooo+oo#/#oooo+o#/#oooooo#/.#oooo#./..####..",
            "boat: ......../......../......../#......#/##....##/.######./..####../........",
            "minecart: ......../......../#......#/#......#/#+....+#/########/.o....o./........",
            "wheat: ..#.#.#./...###../..#.#.#./...###../....|.../....|.../....|.../........",
            "food: ......../...####./..#o####/..######/..#####+/..o####./.o....../o.......",
            "lump: ......../..###.../.#####+./.#o###+./######+./.####++./..+++.../........",
        };
        // By the item's id, else by the first word of it (its material).
        static readonly Dictionary<string, int> Colours = new()
        {
            ["wood"] = 0x9C7442, ["stone"] = 0x8E8E8E, ["copper"] = 0xD07A3C, ["iron"] = 0xDADDE2, ["gold"] = 0xF2CB4C, ["leather"] = 0x8B5A2B,
            ["titanium"] = 0xAFC3D6, ["diamond"] = 0x62E3E8, ["jade"] = 0x46B46E, ["sunstone"] = 0xF5C542, ["ember"] = 0xE8572A, ["coal"] = 0x2B2B2E,
            ["bone"] = 0xE8E2CC, ["string"] = 0xEEEEEE, ["feather"] = 0xF4F4F4, ["paper"] = 0xF2EEDF, ["book"] = 0x7A3B2A, ["map"] = 0xD8CBA0,
            ["hide"] = 0x9A6A3E, ["stick"] = 0x9C7442, ["bread"] = 0xC8903C, ["beef"] = 0xC4483F, ["pork"] = 0xE89A9A, ["chicken"] = 0xEFC9A0,
            ["mutton"] = 0xB8463E, ["cooked"] = 0x8A5228, ["rotten"] = 0x6E8A3A, ["wheat"] = 0xD9C067, ["arrow"] = 0x9C9C9C, ["compass"] = 0xB0B4BC,
            ["clock"] = 0xE0B040, ["boat"] = 0x9C7442, ["minecart"] = 0x7F8790, ["bow"] = 0x9C7442, ["shears"] = 0xD0D4DA,
        };
        /// <summary>
        /// Maps an item or kind name to its 64-character picture; the static constructor fills it.
        /// </summary>
        static readonly Dictionary<string, string> _pictures = new();
        /// <summary>
        /// Holds sprites by item id. Only found items are stored, so a null or unknown id is looked
        /// up again on every call.
        /// </summary>
        static readonly Dictionary<string, Sprite> _cache = new();

        static Icons()
        {
            foreach (var line in Pictures)
            {
                // Names are everything before the first ':'. The picture starts two characters
                // after it, past the colon and the space. Dropping the '/' separators leaves 8
                // rows of 8 as one 64-character run.
                var (names, pic) = (line[..line.IndexOf(':')], line[(line.IndexOf(':') + 2)..].Replace("/", ""));
                // Each space-separated name points at the same string; a name repeated on a later
                // line would take that line's picture.
                foreach (var n in names.Split(' ')) _pictures[n] = pic;
            }
        }

        public static Sprite Get(string item)
        {
            if (string.IsNullOrEmpty(item)) return null;
            if (_cache.TryGetValue(item, out var s)) return s;
            var d = Items.Get(item);
            if (d == null) return null;
            Texture2D tex;
            // A non-zero Block means the icon is its block's side face rather than a drawing.
            if (d.Block != 0)
            {
                BlockTextures.Build();
                var px = BlockTextures.Pixels(Blocks.Get(d.Block).Side);
                // The texture is Paint.N square, so Pixels must return Paint.N × Paint.N colours
                // for SetPixels to accept them.
                tex = new Texture2D(Paint.N, Paint.N, TextureFormat.RGBA32, false);
                tex.SetPixels(px);
            }
            else tex = Draw(d);
            // Point filtering keeps the few pixels hard-edged when the icon is shown large. Apply
            // sends the set pixels to the GPU; without it the sprite would not show them.
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
            tex.Apply();
            return _cache[item] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }

        static Texture2D Draw(ItemDef d)
        {
            // Base, where set, stands in for the id. For "iron_pickaxe", first is "iron" and kind
            // is "pickaxe"; an id with no '_' gives the whole id for both.
            string id = d.Base ?? d.Id, first = id.Split('_')[0], kind = id[(id.LastIndexOf('_') + 1)..];
            // Looks up the whole id, then its last word, then falls back to food or lump. For
            // example, "cooked_beef" with Food above zero matches neither name, so it gets "food".
            var pic = _pictures.GetValueOrDefault(id) ?? _pictures.GetValueOrDefault(kind) ?? _pictures[d.Food > 0 ? "food" : "lump"];
            int h = 0;
            foreach (char ch in id) h = h * 31 + ch;   // a steady colour for anything not in the table
            // Looks up the whole id, then its first word, so "iron_pickaxe" gets 0xDADDE2 through
            // "iron". Otherwise each channel is masked to 0x7F and raised by 0x40, which keeps it
            // between 0x40 and 0xBF, never near black or white.
            int rgb = Colours.TryGetValue(id, out var c) || Colours.TryGetValue(first, out c) ? c : (h & 0x7F7F7F) + 0x404040;
            // Unpacks 0xRRGGBB into three 0–1 channels.
            var col = new Color((rgb >> 16 & 255) / 255f, (rgb >> 8 & 255) / 255f, (rgb & 255) / 255f);
            var px = new Color[64];
            // i walks the picture row by row from the top. For example, i = 0, the top-left
            // character, lands at px[56], the first pixel of the texture's top row.
            for (int i = 0; i < 64; i++)
                px[i % 8 + (7 - i / 8) * 8] = pic[i] switch   // textures count rows from the bottom
                {
                    '#' => col, '+' => Paint.Mul(col, 0.65f), 'o' => Color.Lerp(col, Color.white, 0.7f),
                    '|' => new Color(0.42f, 0.29f, 0.16f), _ => Color.clear,
                };
            // The texture is 8x8 to match the 64 characters; filtering and Apply are left to Get.
            var tex = new Texture2D(8, 8, TextureFormat.RGBA32, false);
            tex.SetPixels(px);
            return tex;
        }
    }
}
