using System;
using System.Linq;

namespace PeldaRo {
    internal sealed partial class Studio : IDisposable {
        /// <summary>
        /// A local market reply, and the filter that keeps earlier legacy items only for skus the
        /// reply still owns.
        /// </summary>
        private sealed class MarketReply {
            public MarketSnapshot snapshot;
            public bool StillOwned(MarketItem item) { return snapshot.collection.items.Contains(item.sku); }
        }
    }
}
