using System;
using System.Collections;
using System.Linq;
using System.Net.Http;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>The market and trade jobs against the stand-in: Ann on the client (MenuUI, typed commands), Bob through
    /// OnlineClient (the sign-in session is process-wide, so his calls run under his token). Ann reaches level 5 as
    /// the game gives XP: Bob forfeits seven matches to her.</summary>
    public class MarketTests : EngineTest
    {
        string _annId;

        public MarketTests() => StartServer();

        /// <summary>
        /// 0 when the collection has no entry for the def.
        /// </summary>
        int Owned(string token, string def) => JsonUtility.FromJson<CollectionResp>(Http(token, HttpMethod.Get, "/collection")).items.FirstOrDefault(e => e.pogId == def)?.count ?? 0;

        /// <summary>Two named friends; Ann wins seven matches Bob forfeits (level 5), then signs in on the client and
        /// opens TRADE; Bob's client opens his social socket.</summary>
        void TwoPlayers()
        {
            _annToken = SignUp("ann@x.com", "Ann");
            _bobToken = SignUp("bob@x.com", "Bob");
            _annId = JsonUtility.FromJson<MeResp>(Http(_annToken, HttpMethod.Get, "/me")).accountId;
            for (int i = 0; i < 7; i++)
            {
                // Ann must be queued first, so that Bob's quickmatch pairs with her and returns
                // the match. His leave forfeits it to her.
                Http(_annToken, HttpMethod.Post, "/quickmatch");
                var id = JsonUtility.FromJson<QuickResp>(Http(_bobToken, HttpMethod.Post, "/quickmatch")).matchId;
                Http(_bobToken, HttpMethod.Post, $"/matches/{id}/leave");
            }
            Http(_bobToken, HttpMethod.Post, "/friends/request", "{\"handle\":\"Ann#1\"}");
            Http(_annToken, HttpMethod.Post, "/friends/request", "{\"handle\":\"Bob#2\"}");

            // Both accounts were made over HTTP, so Ann signs in by hand. LV 5 confirms that the
            // seven wins gave their XP.
            Assert.True(Player.Build("menu"));
            See("[LOG IN]");
            Do("type you@example = ann@x.com");
            Do("type password = secret1");
            Do("click LOG IN");
            See("LV 5");
            BobClient();
            BobSocial();
        }

        string _bobInvite, _bobTrade, _bobEnded;
        TradeStateMsg _bobState;
        bool _bobSold, _bobConfirmed;

        void Listen()
        {
            // Subscribed before any action, so no event is missed.
            _bob.ListingSold += () => _bobSold = true;
            _bob.TradeInviteReceived += (id, _) => _bobInvite = id;
            _bob.TradeStarting += id => _bobTrade = id;
            _bob.TradeStateUpdated += m => _bobState = m;
            _bob.TradeConfirmed += _ => _bobConfirmed = true;
            _bob.TradeEnded += id => _bobEnded = id;
        }

        /// <summary>
        /// For Bob's calls that return nothing: it finishes when the coroutine ends.
        /// </summary>
        void BobDo(Func<IEnumerator> call) => Bob<bool>(k => Then(call(), () => k(true)));

        /// <summary>Clicks the button labelled <paramref name="label"/> in the row showing <paramref name="row"/>.</summary>
        static void ClickInRow(string row, string label)
            => UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None).First(t => t.text.Contains(row) && t.transform.parent.GetComponentsInChildren<Button>().Any())
                .transform.parent.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == label).onClick.Invoke();

        /// <summary>SELL POGS: a listing needs an offer and a wish, MY LISTINGS shows it, CANCEL LISTING frees the pog
        /// (the only Pixel Ghost lists again); a buyer's payment reaches the seller, whose market refreshes.</summary>
        [Fact]
        public void SellPogs()
        {
            TwoPlayers();
            Do("click TRADE");
            See("No listings yet");
            // Round 0 cancels. Round 1 lists the only Pixel Ghost again, which shows that
            // cancelling freed it.
            for (int round = 0; round < 2; round++)
            {
                Do("click SELL POGS");
                See("Offering 0/10");
                Do("click PUBLISH");
                See("add at least one pog to offer");
                Do("click Pixel Ghost");
                See("Pixel Ghost  →  costs");
                Do("click PUBLISH");
                See("add at least one pog to your wishlist");
                Do("click WISHLIST");
                Do("type search = joy");
                Do("click Joystick");
                See("Wishlist 1/10");
                Do("click PUBLISH");
                See("1 active listing");
                See("Your listing    accepts as payment: Joystick");
                if (round == 0) { Do("click CANCEL LISTING"); See("You have no active listings"); }
            }
            // Bob pays one Joystick: Ann's Pixel Ghost goes 1→0 and her Joystick 2→3, while Bob's
            // Pixel Ghost goes 1→2.
            var listing = Bob<ListingsResp>(k => _bob.FetchListings("arcade_ghost", k, null)).listings.Single();
            var buy = new BuyBody { offerId = listing.offers[0].offerId, payDefs = new[] { "arcade_joy" } };
            Assert.True(Bob<BuyResp>(k => _bob.BuyOffer(listing.id, buy, k)).bought);
            See("You have no active listings");
            Assert.Equal((0, 3, 2), (Owned(_annToken, "arcade_ghost"), Owned(_annToken, "arcade_joy"), Owned(_bobToken, "arcade_ghost")));
            // The same offer can't be bought twice.
            Assert.Equal("ALREADY_SOLD", Bob<BuyResp>(k => _bob.BuyOffer(listing.id, buy, k)).error);
        }

        /// <summary>BROWSE: Bob offers a Joystick and his Pixel Ghost for a Common Pog each; Cy buys the Joystick first,
        /// so Ann's buy of it is refused; her buy of the Pixel Ghost moves both payments and tells Bob.</summary>
        [Fact]
        public void Browse()
        {
            TwoPlayers();
            Listen();
            // Each offer costs one pog from the wishlist, which holds only Common Pog.
            var offers = new[] { new CreateOfferBody { defId = "arcade_joy", price = 1 }, new CreateOfferBody { defId = "arcade_ghost", price = 1 } };
            var id = Bob<CreateListingResp>(k => _bob.CreateListing(new CreateListingBody { offers = offers, wantDefs = new[] { "common" } }, k)).id;
            Do("click TRADE");
            See("Seller: Bob#2    accepts as payment: Common Pog    ·  tap a pog to buy");
            var cy = SignUp("cy@x.com", "Cy");
            // offers[0] is the Joystick, in the order the offers were created.
            var joy = Bob<ListingsResp>(k => _bob.FetchMyListings(k)).listings[0].offers[0].offerId;
            Assert.Contains("\"bought\":true", Http(cy, HttpMethod.Post, $"/listings/{id}/buy", JsonUtility.ToJson(new BuyBody { offerId = joy, payDefs = new[] { "common" } })));
            foreach (var (pog, result) in new[] { ("Joystick", "already sold — try another"), ("Pixel Ghost", "Bought Pixel Ghost!") })
            {
                Do("click " + pog);
                See("BUY POG");
                // "+" picks one paying pog, matching the price of 1.
                Do("click +");
                See("selected 1 / 1");
                Do("click CONFIRM BUY");
                See(result);
                // The refusal leaves the buy dialog open; CANCEL closes it before the next pog.
                if (pog == "Joystick") Do("click CANCEL");
            }
            Until(() => _bobSold, "Bob never heard his listing sold");
            // Ann: Pixel Ghost 1→2, Common Pog 4→3. Bob: Pixel Ghost 1→0, Common Pog 4+1 from Cy+1
            // from Ann=6.
            Assert.Equal((2, 3, 0, 6), (Owned(_annToken, "arcade_ghost"), Owned(_annToken, "common"), Owned(_bobToken, "arcade_ghost"), Owned(_bobToken, "common")));
        }

        /// <summary>A buy is refused unless paid with owned pogs from the seller's wishlist, by someone else.</summary>
        [Theory]
        [InlineData("ann", "street_flame", "not_enough_payment")]
        [InlineData("ann", "vault_gold", "insufficient_owned")]
        [InlineData("bob", "common", "cannot_buy_own")]
        public void BuyRefusals(string buyer, string pay, string error)
        {
            _annToken = SignUp("ann@x.com", "Ann");
            _bobToken = SignUp("bob@x.com", "Bob");
            // Bob wants Common Pog or vault_gold. Street Flame isn't wanted (not_enough_payment).
            // Ann owns no vault_gold (insufficient_owned). Bob can't buy his own listing.
            var body = "{\"offers\":[{\"defId\":\"arcade_ghost\",\"price\":1}],\"wantDefs\":[\"common\",\"vault_gold\"]}";
            Http(_bobToken, HttpMethod.Post, "/listings", body);
            var l = JsonUtility.FromJson<ListingsResp>(Http(_bobToken, HttpMethod.Get, "/listings")).listings[0];
            var r = Http(buyer == "ann" ? _annToken : _bobToken, HttpMethod.Post, $"/listings/{l.id}/buy", JsonUtility.ToJson(new BuyBody { offerId = l.offers[0].offerId, payDefs = new[] { pay } }));
            Assert.Equal(error, JsonUtility.FromJson<BuyResp>(r).error);
            // Whichever refusal it was, no Pixel Ghost moved.
            Assert.Equal((1, 1), (Owned(_bobToken, "arcade_ghost"), Owned(_annToken, "arcade_ghost")));
        }

        /// <summary>TRADE from Bob's row in the dock: Bob declines the first request; Ann ACCEPTs his request, stakes and
        /// unstakes, both lock and the pogs swap; a third trade ends for both when Ann cancels it.</summary>
        [Fact]
        public void Trade()
        {
            TwoPlayers();
            Listen();
            // Opens the dock, where Bob's row and its TRADE button are.
            GameObject.Find("Pod_FRIENDS").GetComponent<Button>().onClick.Invoke();
            See("FRIENDS (1/1)");
            ClickInRow("Bob#2", "TRADE");
            See("trade invite sent to Bob#2");
            Until(() => _bobInvite != null, "Bob never got the request");
            // Bob's decline ends the trade for Ann as well.
            BobDo(() => _bob.TradeDecline(_bobInvite));
            See("trade cancelled");
            Until(() => _bobEnded == _bobInvite, "the declined trade never ended for Bob");

            var invite = Bob<TradeInviteResp>(k => _bob.TradeInvite(_annId, k));
            See("Bob#2 wants to trade with you");
            Do("click ACCEPT");
            See("TRADE — Bob#2");
            Until(() => _bobTrade == invite.id, "the trade never started for Bob");
            See("Joystick 2 free");
            Do("click Joystick");
            // Bob invited and Ann accepted, so her stakes arrive as bItems in Bob's state.
            Until(() => _bobState?.bItems?.Length == 1, "Bob never saw Ann's stake");
            Do("click Common Pog");
            Until(() => _bobState.bItems.Length == 2, "Bob never saw Ann's second stake");
            // Clicking a staked entry takes it back out.
            Do("click Common Pog ×1");
            Until(() => _bobState.bItems.Length == 1, "Bob never saw Ann unstake");
            BobDo(() => _bob.TradeSetOffer(invite.id, new[] { "street_flame" }));
            See("Flame Kid ×1");
            Do("click LOCK");
            Until(() => _bobState.bLocked, "Bob never saw Ann lock");
            BobDo(() => _bob.TradeLock(invite.id));
            // The trade completes once both sides have locked; Ann locked first.
            See("Trade complete!");
            Until(() => _bobConfirmed, "Bob never heard the trade complete");
            // One Joystick and one Flame Kid swapped: Ann has Joystick 2→1 and Flame Kid 2→3, Bob
            // the reverse.
            Assert.Equal((1, 3, 3, 1), (Owned(_annToken, "arcade_joy"), Owned(_annToken, "street_flame"), Owned(_bobToken, "arcade_joy"), Owned(_bobToken, "street_flame")));

            var third = Bob<TradeInviteResp>(k => _bob.TradeInvite(_annId, k));
            See("Bob#2 wants to trade with you");
            Do("click ACCEPT");
            See("TRADE — Bob#2");
            // Cancelling before anything is staked still ends the trade for Bob.
            Do("click CANCEL");
            Until(() => _bobEnded == third.id, "the cancelled trade never ended for Bob");
        }
    }
}
