/*
 * Loads the embedded goods catalogue on first use and answers lookups by good id. Read finds each
 * column by its header name and turns every later row into a GoodRow. It then places the rows into
 * an array indexed by id, so Good and GoodSet read that array directly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CalneNia
{
    internal sealed class GoodRow
    {
        internal int Good;
        internal PriceProfile? Profile;
        internal bool WaterProof;
        internal bool Liquid;
        internal bool Fragile;
        internal bool Cargo;
    }

    internal static class Content
    {
        // Goods catalogue, embedded into the assembly.
        private static GoodRow[] goods;

        private static GoodRow[] Goods
        {
            // Parsing happens once; later calls reuse the cached array.
            get { return goods ?? (goods = Read()); }
        }

        private static GoodRow[] Read()
        {
            var rows = Embedded.Csv("goods.csv", false).ToList();

            var head = rows[0];
            var good = Col(head, "good");
            var profile = Col(head, "profile");
            var waterproof = Col(head, "waterproof");
            var liquid = Col(head, "liquid");
            var fragile = Col(head, "fragile");
            var cargo = Col(head, "cargo");

            var list = rows.Skip(1)
                .Select(c => new GoodRow
                {
                    Good = int.Parse(c[good]),
                    Profile = c[profile].Length > 0
                        ? (PriceProfile?)Enum.Parse(typeof(PriceProfile), c[profile])
                        : null,
                    WaterProof = c[waterproof] == "1",
                    Liquid = c[liquid] == "1",
                    Fragile = c[fragile].Length > 0
                        && float.Parse(c[fragile], CultureInfo.InvariantCulture) >= 1,
                    Cargo = c[cargo] == "1"
                }).ToList();

            // Ids 0, 3 and 7 give an array of length 8 with nulls in the gaps; a repeated id keeps
            // the last row.
            var table = new GoodRow[list.Max(g => g.Good) + 1];
            foreach (var g in list)
                table[g.Good] = g;
            return table;
        }

        private static int Col(string[] head, string name)
        {
            var i = Array.IndexOf(head, name);
            if (i < 0) throw new InvalidDataException("goods.csv has no column " + name);
            return i;
        }

        internal static GoodRow Good(int good)
        {
            // The unsigned cast turns negative ids into large values, so they return null like ids
            // past the end.
            return (uint)good < (uint)Goods.Length ? Goods[good] : null;
        }

        internal static HashSet<int> GoodSet(Func<GoodRow, bool> test)
        {
            return new HashSet<int>(Goods.Where(g => g != null && test(g)).Select(g => g.Good));
        }
    }
}
