// Server stand-in: the collection — what a new account starts with, its pogs and slammers, the deck, the shop's
// packs (pulls drawn from a set, or the slammers, by spawn weight), redeem codes (each good once per account), pog art.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public partial class Seed
    {
        public string[] startingPogs;      // pog ids a new account is given (repeats are copies)
        public string[] startingSlammers;
        public int deckMaxSize, deckMaxSlammers;
        public PackEntry[] packs;          // kind "POG" (from setId) or "SLAMMER"
        public RedeemCode[] codes;
    }

    /// <summary>A redeem code: grants its pogs, or every pog of its set.</summary>
    [Serializable] public class RedeemCode { public string code, setId; public string[] pogIds; }

    public sealed partial class Account
    {
        public readonly Dictionary<string, int> Pogs = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Slammers = new Dictionary<string, int>();
        public string[] DeckPogs = Array.Empty<string>(), DeckSlammers = Array.Empty<string>();
        public readonly HashSet<string> Redeemed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public static class CollectionPaths
    {
        internal static void Add(Dictionary<string, int> owned, string id) => owned[id] = owned.GetValueOrDefault(id) + 1;

        internal static T Draw<T>(IList<T> from, Func<T, float> weight)
        {
            var r = Random.Shared.NextDouble() * from.Sum(x => weight(x));
            foreach (var x in from) if ((r -= weight(x)) < 0) return x;
            return from[from.Count - 1];
        }

        /// <summary>Why the deck can't be saved, or null: the owned copies and the maximum sizes bound it.</summary>
        public static string DeckRefusal(Seed seed, Account a, string[] pogs, string[] slammers)
        {
            if (pogs.Length > seed.deckMaxSize) return $"deck is full ({seed.deckMaxSize})";
            if (pogs.GroupBy(p => p).Any(g => g.Count() > a.Pogs.GetValueOrDefault(g.Key))) return "more copies than owned";
            if (slammers.Length > seed.deckMaxSlammers) return $"max {seed.deckMaxSlammers} slammers";
            if (slammers.Distinct().Count() != slammers.Length || slammers.Any(s => a.Slammers.GetValueOrDefault(s) <= 0)) return "slammer not owned";
            return null;
        }

        public static void Map(WebApplication app)
        {
            var state = app.Services.GetRequiredService<State>();
            state.AccountCreated += a =>
            {
                foreach (var p in state.Seed.startingPogs ?? Array.Empty<string>()) Add(a.Pogs, p);
                foreach (var s in state.Seed.startingSlammers ?? Array.Empty<string>()) Add(a.Slammers, s);
            };

            app.MapGet("/collection", (HttpContext ctx, State st) =>
            {
                var a = ctx.Account();
                lock (st.Gate) return State.Json(new CollectionResp
                {
                    items = a.Pogs.Select(kv => new OwnedEntry { pogId = kv.Key, count = kv.Value }).ToArray(),
                    slammers = a.Slammers.Select(kv => new OwnedSlammerEntry { slammerId = kv.Key, count = kv.Value }).ToArray(),
                });
            });

            app.MapGet("/deck", (HttpContext ctx, State st) =>
            {
                var a = ctx.Account();
                lock (st.Gate) return State.Json(new DeckResp { pogIds = a.DeckPogs, maxSize = st.Seed.deckMaxSize, slammerIds = a.DeckSlammers, maxSlammers = st.Seed.deckMaxSlammers });
            });

            app.MapPut("/deck", async (HttpContext ctx, State st) =>
            {
                var b = await State.Body<DeckPutReq>(ctx);
                var a = ctx.Account();
                var pogs = b.pogIds ?? Array.Empty<string>();
                var slammers = b.slammerIds ?? Array.Empty<string>();
                lock (st.Gate)
                {
                    var refusal = DeckRefusal(st.Seed, a, pogs, slammers);
                    if (refusal != null) return Results.Text(refusal, statusCode: 400);
                    a.DeckPogs = pogs;
                    a.DeckSlammers = slammers;
                    return State.Json(new DeckResp { pogIds = pogs, maxSize = st.Seed.deckMaxSize, slammerIds = slammers, maxSlammers = st.Seed.deckMaxSlammers });
                }
            });

            app.MapGet("/shop", (HttpContext ctx, State st) =>
            {
                lock (st.Gate) return State.Json(new ShopResp { coins = ctx.Account().Coins, packs = st.Seed.packs ?? Array.Empty<PackEntry>() });
            });

            // Refusals ride HTTP 200 with error/message: INSUFFICIENT is what the shop screen names.
            app.MapPost("/openpack", async (HttpContext ctx, State st) =>
            {
                var id = (await State.Body<ShopBuyReqBody>(ctx)).packId;
                var a = ctx.Account();
                lock (st.Gate)
                {
                    var pack = (st.Seed.packs ?? Array.Empty<PackEntry>()).FirstOrDefault(p => p.id == id);
                    if (pack == null) return State.Json(new OpenPackResp { coins = a.Coins, packId = id, error = "UNKNOWN_PACK", message = "no such pack" });
                    if (a.Coins < pack.cost) return State.Json(new OpenPackResp { coins = a.Coins, packId = id, kind = pack.kind, error = "INSUFFICIENT", message = "not enough coins" });
                    var cat = st.Seed.catalog;
                    bool slammer = pack.kind == "SLAMMER";
                    var pool = slammer ? null : cat.defs.Where(d => d.setId == pack.setId && d.spawnWeight > 0).ToList();
                    var slammerPool = cat.slammers.Where(s => s.spawnWeight > 0).ToList();
                    var pulls = new string[pack.pulls];
                    for (int i = 0; i < pulls.Length; i++)
                    {
                        pulls[i] = slammer ? Draw(slammerPool, s => s.spawnWeight).id : Draw(pool, d => d.spawnWeight).id;
                        Add(slammer ? a.Slammers : a.Pogs, pulls[i]);
                    }
                    a.Coins -= pack.cost;
                    return State.Json(new OpenPackResp { coins = a.Coins, packId = id, kind = pack.kind, pulls = pulls });
                }
            });

            // Error codes as the redeem card names them.
            app.MapPost("/redeem", async (HttpContext ctx, State st) =>
            {
                var code = ((await State.Body<RedeemReqBody>(ctx)).code ?? "").Trim();
                var a = ctx.Account();
                lock (st.Gate)
                {
                    var c = (st.Seed.codes ?? Array.Empty<RedeemCode>()).FirstOrDefault(x => string.Equals(x.code, code, StringComparison.OrdinalIgnoreCase));
                    if (c == null) return State.Json(new RedeemResp { error = "INVALID", message = "that code isn't valid" });
                    if (!a.Redeemed.Add(c.code)) return State.Json(new RedeemResp { error = "ALREADY_REDEEMED", message = "you already redeemed this code" });
                    var set = st.Seed.catalog.sets.FirstOrDefault(s => s.id == c.setId);
                    var granted = set != null ? st.Seed.catalog.defs.Where(d => d.setId == set.id).Select(d => d.id).ToArray() : c.pogIds ?? Array.Empty<string>();
                    foreach (var p in granted) Add(a.Pogs, p);
                    return State.Json(new RedeemResp { kind = set != null ? "set" : "grant", setName = set?.name, grantedPogIds = granted });
                }
            });

            // Pog art by content hash from art/ beside the program; missing art is a 404 (the client keeps its placeholder).
            app.MapGet("/art/{file}", (string file) =>
            {
                var path = Path.Combine(AppContext.BaseDirectory, "art", Path.GetFileName(file));
                return File.Exists(path) ? Results.File(path, "image/png") : Results.NotFound();
            });
        }
    }
}
