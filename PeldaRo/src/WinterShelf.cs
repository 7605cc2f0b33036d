/*
 * Keeps three fixed five-SKU shelves keyed by category, and their order sets each item's 1-based
 * market position. Position ranks a catalog item, and Products fills every shelf slot from a
 * catalog, inventing preview placeholders for gaps. PlowDesign and HasRenderer tell which SKUs can
 * be drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldaRo
{
    internal static class WinterShelf
    {
        internal const string BaseCursor = "winter.cursor.candy-cane";

        /// <summary>
        /// Index i here means market position i + 1 and also picks a placeholder's acquisition
        /// type, so reordering an array changes both.
        /// </summary>
        static readonly Dictionary<string, string[]> shelves = new Dictionary<string, string[]>
        {
            {"SNOWPLOW", new[]{"winter.plow.classic","winter.plow.farm-helper","winter.plow.christmas-pickup","winter.plow.polar-post","winter.plow.northern-express"}},
            {"CURSOR", new[]{"winter.cursor.candy-cane","winter.cursor.carrot","winter.cursor.snowman-hand","winter.cursor.mitten","winter.cursor.wishing-star"}},
            {"SNOWMAN", new[]{"winter.snowman.base","winter.snowman.warm-neighbor","winter.snowman.lamplighter","winter.snowman.christmas-maestro","winter.snowman.winter-keeper"}}
        };

        internal static bool OnShelf(string sku)
        {
            return sku != null && shelves.Values.Any(ids => Array.IndexOf(ids, sku) >= 0);
        }

        internal static bool Retired(string sku)
        {
            return sku == "winter.cursor.snowball" || sku == "winter.cursor.fir-sprig";
        }

        /// <summary>
        /// Fixed overrides win, then a stored position in 1..5, then shelf order, with 0 meaning no
        /// slot; e.g. winter.snowman.lamplighter in SNOWMAN with no stored position gives 2 + 1 =
        /// 3.
        /// </summary>
        internal static int Position(MarketItem item)
        {
            if (item.category == "CURSOR" && item.sku == "winter.cursor.snowball") return 0;
            if (item.sku == BaseCursor) return 1;
            if (item.marketPosition >= 1 && item.marketPosition <= 5 && item.marketPosition != null) return item.marketPosition.Value;
            string[] ids;
            if (!shelves.TryGetValue(item.category, out ids)) return 0;
            // A SKU absent from its category's list yields IndexOf -1, hence 0.
            return Array.IndexOf(ids, item.sku) + 1;
        }

        internal static MarketItem[] Products(string category, MarketItem[] catalog)
        {
            string[] ids;
            if (!shelves.TryGetValue(category, out ids)) return new MarketItem[0];
            MarketItem[] products = catalog == null ? new MarketItem[0] : catalog.Where(p => p.category == category).ToArray();
            // Each of the five slots takes the first product ranked there, else one with that
            // slot's SKU, else a PREVIEW placeholder: slot 1 INCLUDED, slots 2 and 3 REWARD, slots
            // 4 and 5 PURCHASE.
            return ids.Select(
                (sku, i) => products.FirstOrDefault(p => Position(p) == i + 1) ??
                            products.FirstOrDefault(p => p.sku == sku) ??
                            new MarketItem {
                                sku = sku, category = category, marketPosition = i + 1,
                                availability = "PREVIEW",
                                slot = category == "SNOWMAN" ? "BASE" : category == "SNOWPLOW" ? "VEHICLE" : "POINTER",
                                acquisitionType = i == 0 ? "INCLUDED" : i < 3 ? "REWARD" : "PURCHASE"
                            }).ToArray();
        }

        internal static int PlowDesign(string sku)
        {
            switch (sku)
            {
                case "winter.plow.polar": return 0;
                case "winter.plow.farm-helper": return 3;
                case "winter.plow.christmas-pickup": return 4;
                case "winter.plow.polar-post": return 5;
                // Returns 6 only when PlowClip.Private is non-null, otherwise 0 like an unknown
                // SKU.
                case "winter.plow.northern-express": return PlowClip.Private != null ? 6 : 0;
                default: return 0;
            }
        }
        internal static bool HasRenderer(string sku)
        {
            // The classic plow maps to design 0, so it has to be named explicitly here.
            return sku == "winter.plow.classic" || PlowDesign(sku) > 0 || SnowmanKit.Handles(sku) ||
                   new[]{"winter.cursor.mitten","winter.cursor.carrot","winter.cursor.snowman-hand",BaseCursor}.Contains(sku);
        }
    }
}
