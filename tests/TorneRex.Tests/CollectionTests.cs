using System;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TorneRex.Tests
{
    /// <summary>Collection, deck, redeem codes and shop, run as a new player through MenuUI against the stand-in
    /// (a new account starts with 4 Common Pog, 3 Skull Crusher, 2 Flame Kid, 2 Joystick, 1 Pixel Ghost, the
    /// Standard Slammer and 500 coins; decks hold 10 pogs).</summary>
    public class CollectionTests : EngineTest
    {
        public CollectionTests() => StartServer();

        /// <summary>
        /// The first eight hex digits of a new GUID make the email unique; the name is always
        /// "Tester".
        /// </summary>
        static void NewPlayer() => Register("p" + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com", "Tester");

        [Fact]
        public void Collection_SetsFilterInspectSlammersBack()
        {
            NewPlayer();
            Do("click COLLECTION");
            var s = See("[The Vault 0 / 3]");
            Assert.Contains("[Street Slam 3 / 4]", s);
            Assert.Contains("[Arcade Zone 2 / 4]", s);
            Do("click Street Slam");
            See("3 / 4 owned");
            // A condition that is never true just runs exactly 10 frames; the result is ignored.
            RunUntil(() => false, 10);   // the set's tiles take their render textures as they come into view
            var rts = UnityEngine.Object.FindObjectsByType<RawImage>(FindObjectsSortMode.None).Select(r => r.texture).OfType<RenderTexture>().ToList();
            // One render texture for each of Street Slam's four pogs, each 220 pixels wide.
            Assert.Equal(4, rts.Count);
            Assert.All(rts, rt => Assert.Equal(220, rt.width));
            Do("click Skull Crusher");
            Assert.Contains("owned x3", See("drag to rotate"));
            Do("click CLOSE");
            Assert.DoesNotContain("drag to rotate", Screen());
            Do("click BACK");
            See("[Street Slam 3 / 4]");
            Do("click SLAMMERS");
            // The Standard Slammer is the only slammer a new player owns.
            See("Slammers   (1/3)");
            Do("click Standard Slammer");
            Assert.Contains("steel", See("drag to rotate"));
            Do("key escape");
            Assert.DoesNotContain("drag to rotate", Screen());
            Do("click BACK");
            See("[SHOP");
            StopServer();   // the connection drops: the collection says so
            Do("click COLLECTION");
            See("couldn't load collection");
        }

        // The set detail's chips and name search (case aside) narrow the Street Slam set together.
        [Theory]
        [InlineData("ALL", "", "Common Pog,Skull Crusher,Flame Kid,Yin Yang", "")]
        [InlineData("OWNED", "", "Common Pog,Skull Crusher,Flame Kid", "Yin Yang")]
        [InlineData("OWNED", "FLAME", "Flame Kid", "Common Pog,Skull Crusher,Yin Yang")]
        [InlineData("MISSING", "yin", "Yin Yang", "Common Pog,Skull Crusher,Flame Kid")]
        [InlineData("MISSING", "skull", "No pogs match \"skull\"", "Skull Crusher,Yin Yang")]
        public void Collection_FilterAndSearch(string chip, string search, string shown, string hidden)
        {
            NewPlayer();
            Do("click COLLECTION");
            See("[Street Slam");
            Do("click Street Slam");
            Do("click " + chip);
            if (search != "") Do("type search pogs = " + search);
            // 30 fixed frames let the delayed search rebuild land before the screen is read.
            RunUntil(() => false, 30);   // the search rebuilds after a short pause
            // The owned count stays 3 / 4 whatever the chip or search, so it serves as a sign that
            // the set detail is up.
            var s = See("3 / 4 owned");
            foreach (var name in shown.Split(',')) Assert.Contains(name, s);
            // Hidden names are checked with a leading "[" so that only a tile button counts, not
            // the same words elsewhere, such as in the no-match message; `RemoveEmptyEntries` lets
            // an empty list check nothing.
            foreach (var name in hidden.Split(',', StringSplitOptions.RemoveEmptyEntries)) Assert.DoesNotContain("[" + name, s);
        }

        [Fact]
        public void Deck_AddRemoveSearchSlammerSave_KeptAfterRestart()
        {
            NewPlayer();
            Do("click DECK");
            // A new player's deck starts empty.
            See("Pogs 0/10    ·    Slammers 0/4");
            // A pick label shows copies still free out of copies owned, so after one Flame Kid is
            // added its label reads 1/2. Three adds make Pogs 3/10.
            Do("click Common Pog  ·  4/4");
            Do("click Flame Kid  ·  2/2");
            Do("click Flame Kid  ·  1/2");
            Assert.Contains("[Common Pog  ×1]", See("Pogs 3/10"));
            // Clicking a deck row removes one copy, so the single Common Pog row disappears and
            // the count drops to 2.
            Do("click Common Pog  ×1");
            Assert.DoesNotContain("Common Pog  ×", See("Pogs 2/10"));
            // The search narrows only the pick list (Pixel Ghost stays, Joystick goes); the Flame
            // Kid ×2 deck row stays.
            Do("type search pogs = GHO");
            var s = Screen();
            Assert.Contains("[Pixel Ghost  ·  1/1", s);
            Assert.DoesNotContain("[Joystick", s);
            Assert.Contains("[Flame Kid  ×2", s);
            Do("click Standard Slammer");
            See("Slammers 1/4");
            Do("click SAVE");
            See("saved ✓");

            // A rebuilt client on the same PlayerPrefs reaches the main menu without signing in,
            // and the saved deck of 2 pogs and 1 slammer comes back.
            NewProcess();
            Assert.True(Player.Build("menu"));
            See("[SHOP");
            Do("click DECK");
            s = See("Pogs 2/10    ·    Slammers 1/4");
            Assert.Contains("[Flame Kid  ×2", s);
        }

        // The deck takes no more copies than are owned, and no more pogs than its maximum.
        [Fact]
        public void Deck_Limits()
        {
            NewPlayer();
            Do("click DECK");
            See("Pogs 0/10");
            Do("click Pixel Ghost  ·  1/1");
            // The only Pixel Ghost is already in the deck, so a second add is refused and the
            // count stays 1.
            Do("click Pixel Ghost  ·  in deck");
            Assert.Contains("you only own 1 of that", See("Pogs 1/10"));
            // Adds every owned copy in turn, each label counting down from 4/4: with Pixel Ghost
            // this gives 1 + 4 + 3 + 2 = 10 pogs after the two Joysticks.
            for (int i = 4; i > 0; i--) Do($"click Common Pog  ·  {i}/4");
            for (int i = 3; i > 0; i--) Do($"click Skull Crusher  ·  {i}/3");
            Do("click Joystick  ·  2/2");
            Do("click Joystick  ·  1/2");
            See("Pogs 10/10");
            // Flame Kid is still owned and free, but the deck is at its 10-pog maximum.
            Do("click Flame Kid  ·  2/2");
            Assert.Contains("deck is full (10)", See("Pogs 10/10"));
        }

        [Fact]
        public void Redeem_GoodCodeGrants_ThenRefusals()
        {
            NewPlayer();
            Do("click COLLECTION");
            See("[The Vault 0 / 3]");
            Do("click REDEEM CODE");
            // Redeeming with the field empty is refused before anything is sent.
            Do("click REDEEM");
            See("enter a code");
            Do("type enter code = welcome");
            var s = See("got 2 pog(s)!");
            // The two granted pogs complete Street Slam (3 to 4) and add the first Vault pog (0 to
            // 1).
            Assert.Contains("[Street Slam 4 / 4]", See("[The Vault 1 / 3]"));
            // The same code in capitals counts as already redeemed, so codes match regardless of
            // case.
            Do("type enter code = WELCOME");
            See("you already redeemed this code");
            Do("type enter code = NOPE");
            See("that code isn't valid");
            // Unlocking the set grants all three Vault pogs, 3 / 3.
            Do("type enter code = VAULTKEY");
            See("unlocked set: The Vault!");
            See("[The Vault 3 / 3]");
        }

        [Fact]
        public void Shop_OpenPack_RevealNew_CoinsRefresh_NotEnoughCoins()
        {
            NewPlayer();
            Do("click SHOP");
            See("500 coins");
            Do("click Vault Pack");
            var s = See("NICE!");
            Assert.Contains("NEW pog", s);
            Assert.Contains(" NEW]", s);
            // 500 coins falling to 100 puts the Vault Pack's price above 100, so its button on the
            // next line is disabled, while the Street Pack's is not.
            Assert.Contains("100 coins", s);
            var lines = s.Split('\n');
            Assert.EndsWith("(disabled)", lines.SkipWhile(l => !l.Contains("[Vault Pack")).Skip(1).First());
            Assert.DoesNotContain("(disabled)", lines.SkipWhile(l => !l.Contains("[Street Pack")).Skip(1).First());
            // The same account spends its last 100 elsewhere: NICE! refreshes the coins, and the pack the
            // screen still offers is refused.
            Assert.Contains("\"coins\":0", Http(TorneRex.Sim.AuthSession.AccessToken, HttpMethod.Post, "/openpack", "{\"packId\":\"street_pack\"}"));
            Do("click NICE!");
            Do("click Street Pack");
            See("not enough coins");
            Do("click BACK");
            // The coin count, now 0, sits on a line of its own on the shop screen.
            Assert.Contains("\n0\n", See("[SHOP"));
        }
    }
}
