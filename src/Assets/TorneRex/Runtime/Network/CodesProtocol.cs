using System;

namespace TorneRex.Sim
{
    // ---- Codes (single-use promo redemption + one-time username set; types mirror server
    // 	     src/codes.ts + src/username.ts). Codes are admin-minted; users only redeem or set a
    // 	     name. Username validation is mirrored on the client for instant local feedback ONLY
    // 	     (bans/uniqueness ride the server's HTTP 200 + `error` convention). ----
    [Serializable] public class RedeemReqBody { public string code; }
    [Serializable] public class UsernameReqBody { public string username; }
    /// <summary>
    /// Every outcome arrives as an HTTP 200 body, so check error first. The remaining fields only
    /// mean something when error is empty.
    /// </summary>
    [Serializable] public class RedeemResp
    {
        public string kind;           // "grant" | "pack"
        public string setName;        // exact display name, e.g. "Brawl Zone" (no POKEMON_)
        public string grantRefId;     // grant codes only: recraft referral dedupe key
        /// <summary>
        /// Preview codes may send either null or an empty array, so check for both before indexing.
        /// </summary>
        public string[] grantedPogIds; // 19 ids, or EMPTY/null for Pokemon preview codes
        public string message;        // pending-preview: "beta testers only" pitch copy
        public string error;          // invalid_code | code_used | per-mode typed guidance
    }
}
