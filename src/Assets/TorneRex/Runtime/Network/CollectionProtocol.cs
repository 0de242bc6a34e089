/*
 * Serializable request and response shapes for the player's collection, deck, pack shop and coin
 * balance. Owned pogs and slammers arrive as id-plus-count pairs. A deck travels as separate pog
 * and slammer id lists. Buying names a pack by id and returns the new coin total, the pulled
 * instance ids, or an error code.
 */
using System;

namespace TorneRex.Sim
{
    // ---- Collection / deck / shop (types mirror server src/collection.ts) ----
    [Serializable] public class OwnedEntry { public string pogId; public int count; }
    [Serializable] public class OwnedSlammerEntry { public string slammerId; public int count; }
    [Serializable] public class CollectionResp { public OwnedEntry[] items; public OwnedSlammerEntry[] slammers; }
    [Serializable] public class DeckResp
    {
        public string[] pogIds; public int maxSize;
        public string[] slammerIds; public int maxSlammers;
    }
    /// <summary>
    /// Mirrors DeckResp's two id lists but without its limit fields.
    /// </summary>
    [Serializable] public class DeckPutReq { public string[] pogIds; public string[] slammerIds; }
    [Serializable] public class PackEntry { public string id; public string name; public string kind; public string setId; public long cost; public int pulls; }
    /// <summary>
    /// Coin amounts here and in CurrencyResp and OpenPackResp are long.
    /// </summary>
    [Serializable] public class ShopResp { public long coins; public PackEntry[] packs; }
    [Serializable] public class CurrencyResp { public long coins; }
    [Serializable] public class ShopBuyReqBody { public string packId; }
    [Serializable] public class OpenPackResp
    {
        public long coins; public string packId; public string kind;
        public string[] pulls; // instance ids in open order (empty for slammer packs)
        public string error; public string message; // insufficient_coins / unknown_pack
    }
}
