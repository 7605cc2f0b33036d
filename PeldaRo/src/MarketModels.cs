/*
 * Plain property bags with no logic of their own. A MarketSnapshot gathers the catalog and
 * companion items, the owned collection, progress, an offline flag and an error string. MarketItem
 * and StorePlan share MarketPrice for amounts, and MarketCover pairs a WPF image with a visibility
 * value for a lock.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Imaging;

namespace PeldaRo {
    // Models for the market catalog as the backend returns it.
    internal sealed class MarketItem {
        /// <summary>
        /// This is nullable, so an item may carry no position at all.
        /// </summary>
        public int? marketPosition { get; set; }
        public string accessStatus { get; set; }
        public string publicStatus { get; set; }
        public string requiresSku { get; set; }
        public string offerId { get; set; }
        public string availability { get; set; }
        public MarketPrice price { get; set; }
        public string sku { get; set; }
        public string category { get; set; }
        public string slot { get; set; }
        public string title { get; set; }
        public string acquisitionType { get; set; }
    }
    /// <summary>
    /// amountMinor is an int, so fractional amounts must arrive already scaled to whole units.
    /// </summary>
    internal sealed class MarketPrice { public int amountMinor { get; set; } public string currency { get; set; } }
    internal sealed class StorePlan {
        public string planCode { get; set; }
        public int deviceLimit { get; set; }
        public string offerId { get; set; }
        public bool purchasable { get; set; }
        public MarketPrice price { get; set; }
    }
    internal sealed class MarketCollection {
        public MarketItem[] legacyItems { get; set; }
        public string[] items { get; set; }
        /// <summary>
        /// Each equipped key maps to exactly one string value, since a Dictionary cannot hold
        /// duplicate keys.
        /// </summary>
        public Dictionary<string, string> equipped { get; set; }
    }
    internal sealed class MarketSnapshot {
        public bool offline { get; set; }
        public WinterProgress progress { get; set; }
        public MarketItem[] companions { get; set; }
        public string error { get; set; }
        public MarketItem[] catalog { get; set; }
        public MarketCollection collection { get; set; }
    }
    /// <summary>
    /// Lock is a WPF Visibility rather than a bool, so it can be Visible, Hidden or Collapsed.
    /// </summary>
    internal sealed class MarketCover { public BitmapSource Art { get; set; } public Visibility Lock { get; set; } }
}
