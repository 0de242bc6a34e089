// Server stand-in: the market — listings of pogs, each priced in a count of the seller's wishlist pogs. Listed pogs
// stay in the seller's collection until a buy moves them (a copy listed is not free to list again until the listing
// ends); the buyer's payment moves to the seller at the same time, and the seller is told (listing_sold).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TorneRex.Sim;

namespace TorneRex.Server
{
    public sealed class Listing { public string Id, Seller; public List<OfferData> Offers; public string[] WantDefs; }

    public sealed partial class State
    {
        public readonly Dictionary<string, Listing> Listings = new Dictionary<string, Listing>();

        /// <summary>Copies of a pog the account has in open offers of its active listings.</summary>
        public int Listed(string accountId, string defId)
            => Listings.Values.Where(l => l.Seller == accountId).Sum(l => l.Offers.Count(o => !o.sold && o.defId == defId));

        /// <summary>Moves copies of pogs from one account's collection to another's. Call under Gate.</summary>
        public static void MovePogs(Account from, Account to, IEnumerable<string> defIds)
        {
            foreach (var d in defIds)
            {
                if (--from.Pogs[d] <= 0) from.Pogs.Remove(d);
                CollectionPaths.Add(to.Pogs, d);
            }
        }
    }

    public static class MarketPaths
    {
        const int MaxOffers = 10, MaxWants = 10, MaxPrice = 99; // the create-listing screen's bounds

        static ListingData View(State st, Listing l, string me) => new ListingData
        {
            id = l.Id, seller = st.Find(l.Seller)?.Handle, mine = l.Seller == me,
            offers = l.Offers.ToArray(), wantDefs = l.WantDefs,
        };

        static IResult Listings(State st, string me, Func<Listing, bool> which)
            => State.Json(new ListingsResp
            {
                listings = st.Listings.Values.Where(l => l.Offers.Any(o => !o.sold) && which(l)).Select(l => View(st, l, me)).ToArray(),
            });

        static IResult Refuse(string error, string message, int status = 409) => State.Json(new BuyResp { error = error, message = message }, status);

        public static void Map(WebApplication app)
        {
            // Every active listing, yours marked mine; ?def= keeps those offering that pog.
            app.MapGet("/listings", (HttpContext ctx, State st) =>
            {
                var def = ctx.Request.Query["def"].ToString();
                lock (st.Gate) return Listings(st, ctx.Account().Id, l => def == "" || l.Offers.Any(o => !o.sold && o.defId == def));
            });

            app.MapGet("/listings/mine", (HttpContext ctx, State st) =>
            {
                var me = ctx.Account().Id;
                lock (st.Gate) return Listings(st, me, l => l.Seller == me);
            });

            app.MapPost("/listings", async (HttpContext ctx, State st) =>
            {
                var b = await State.Body<CreateListingBody>(ctx);
                var offers = b.offers ?? Array.Empty<CreateOfferBody>();
                var wants = b.wantDefs ?? Array.Empty<string>();
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var defs = st.Seed.catalog.defs;
                    string Name(string id) => defs.FirstOrDefault(d => d.id == id)?.displayName ?? id;
                    if (offers.Length == 0 || offers.Length > MaxOffers) return State.Json(new CreateListingResp { message = $"offer 1–{MaxOffers} pogs" }, 400);
                    if (wants.Length == 0 || wants.Length > MaxWants) return State.Json(new CreateListingResp { message = $"wish for 1–{MaxWants} pogs" }, 400);
                    if (offers.Any(o => o.price < 1 || o.price > MaxPrice)) return State.Json(new CreateListingResp { message = $"prices are 1–{MaxPrice} pogs" }, 400);
                    var unknown = offers.Select(o => o.defId).Concat(wants).FirstOrDefault(id => !defs.Any(d => d.id == id));
                    if (unknown != null) return State.Json(new CreateListingResp { message = "no such pog: " + unknown }, 400);
                    foreach (var g in offers.GroupBy(o => o.defId))
                        if (g.Count() > me.Pogs.GetValueOrDefault(g.Key) - st.Listed(me.Id, g.Key))
                            return State.Json(new CreateListingResp { message = $"you don't have a free {Name(g.Key)} to list" }, 409);
                    var l = new Listing
                    {
                        Id = Guid.NewGuid().ToString(), Seller = me.Id, WantDefs = wants,
                        Offers = offers.Select(o => new OfferData { offerId = Guid.NewGuid().ToString(), defId = o.defId, price = o.price }).ToList(),
                    };
                    st.Listings[l.Id] = l;
                    return State.Json(new CreateListingResp { id = l.Id });
                }
            });

            // The payment is `price` copies of pogs on the seller's wishlist, owned by the buyer; the offered pog and
            // the payment change hands together.
            app.MapPost("/listings/{id}/buy", async (string id, HttpContext ctx, State st) =>
            {
                var b = await State.Body<BuyBody>(ctx);
                var pay = b.payDefs ?? Array.Empty<string>();
                var me = ctx.Account();
                lock (st.Gate)
                {
                    var offer = st.Listings.TryGetValue(id, out var l) ? l.Offers.FirstOrDefault(o => o.offerId == b.offerId) : null;
                    if (offer == null) return Refuse("not_found", "that listing is gone", 404);
                    if (offer.sold) return Refuse("ALREADY_SOLD", "already sold");
                    if (l.Seller == me.Id) return Refuse("cannot_buy_own", "that's your own listing");
                    if (pay.Length != offer.price || pay.Any(p => !l.WantDefs.Contains(p)))
                        return Refuse("not_enough_payment", $"pay {offer.price} pog{(offer.price == 1 ? "" : "s")} from the seller's wishlist");
                    if (pay.GroupBy(p => p).Any(g => g.Count() > me.Pogs.GetValueOrDefault(g.Key)))
                        return Refuse("insufficient_owned", "you don't own the pogs you picked");
                    var seller = st.Find(l.Seller);
                    if (seller.Pogs.GetValueOrDefault(offer.defId) <= 0) return Refuse("not_found", "the seller no longer has that pog", 404);
                    State.MovePogs(seller, me, new[] { offer.defId });
                    State.MovePogs(me, seller, pay);
                    offer.sold = true;
                    _ = st.Push(seller.Id, MatchPaths.Typed("listing_sold", offer));
                    return State.Json(new BuyResp { bought = true, defId = offer.defId });
                }
            });

            app.MapPost("/listings/{id}/cancel", (string id, HttpContext ctx, State st) =>
            {
                var me = ctx.Account().Id;
                lock (st.Gate)
                {
                    if (!st.Listings.TryGetValue(id, out var l) || l.Seller != me) return Refuse("not_found", "no such listing", 404);
                    st.Listings.Remove(id);
                    return State.Json(View(st, l, me));
                }
            });
        }
    }
}
