using System;

namespace TorneRex.Sim
{
    // ---- Listings marketplace (types mirror server src/listings.ts) ----
    [Serializable] public class OfferData { public string offerId; public string defId; public int price; public bool sold; }
    [Serializable] public class ListingData
    {
        public string id; public string seller; public bool mine;
        /// <summary>
        /// Two copies of the same def appear as two entries, each with its own offerId and price.
        /// </summary>
        public OfferData[] offers;     // one entry per offered copy
        /// <summary>
        /// Duplicates are meaningful here: wanting two of one def lists its id twice.
        /// </summary>
        public string[] wantDefs;      // requested def ids, repeated per copy
    }
    [Serializable] public class ListingsResp { public ListingData[] listings; }
    [Serializable] public class CreateOfferBody { public string defId; public int price; }
    [Serializable] public class CreateListingBody { public CreateOfferBody[] offers; public string[] wantDefs; }
    /// <summary>
    /// An empty message does not mean failure, because message is filled only for
    /// insufficient_owned.
    /// </summary>
    [Serializable] public class CreateListingResp { public string id; public string message; } // message only on insufficient_owned
    /// <summary>
    /// payDefs are the def ids handed over. They must cover the listing's wantDefs or the server
    /// replies not_enough_payment.
    /// </summary>
    [Serializable] public class BuyBody { public string offerId; public string[] payDefs; }
    [Serializable] public class BuyResp
    {
        public bool bought;
        public string defId;       // what you received
        public string error;       // not_found | sold_out | cannot_buy_own | not_enough_payment | insufficient_owned
        public string message;     // human detail for insufficient_owned
    }

    // ---- P2P trade (types mirror server src/p2p-trade.ts; payloads tunnel the round's Protocol messages verbatim) ----
    [Serializable] public class TradeInviteBody { public string toId; }
    /// <summary>
    /// Order is the order shown on screen, and the server accepts at most 5 entries.
    /// </summary>
    [Serializable] public class TradeOfferBody { public string[] defIds; } // render order, capacity 5
    [Serializable] public class TradeInviteResp { public string id; public string message; }
    // Lean per-pog identity (no physics params — those ride the resolution bundle).
    [Serializable] public class TradeStageItem { public string instanceId; public string defId; }
    // Server→client state mirror: generic (WS routing peeks {type} first, JsonUtility unknown fields ignored).
    [Serializable] public class TradeStateMsg
    {
        /// <summary>
        /// This is always "trade", so the socket router can dispatch it after peeking with WsPeek.
        /// </summary>
        public string type;          // "trade"
        public string id;
        public string status;        // open | done | cancelled
        /// <summary>
        /// Sides are fixed by role (A invites), not by viewer. Compare your account id with aId and
        /// bId to find your own items.
        /// </summary>
        public string aId;           // canonical side identity (A = initiator)
        public string bId;
        public string aHandle;
        public string bHandle;
        public TradeStageItem[] aItems;
        public TradeStageItem[] bItems;
        /// <summary>
        /// Each side locks independently. Both flags are shown so the UI can show the other
        /// player's lock.
        /// </summary>
        public bool aLocked;
        public bool bLocked;
    }
    [Serializable] public class TradeInviteWire { public string id; public string fromId; public string fromHandle; }
    /// <summary>
    /// message is empty on ordinary acknowledgements.
    /// </summary>
    [Serializable] public class TradeIdWire { public string id; public string message; } // message only on rate-limited frame-rejects
}
