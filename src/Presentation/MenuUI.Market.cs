/*
 * Builds and runs the marketplace screens. These cover browsing and searching listings, cancelling
 * your own listings, buying an offer by paying with wishlist pogs, creating a listing, and the
 * trade and trade-invite overlays. BuildTradeUI creates the panels and wires their buttons to the
 * methods and coroutines below. Network work runs as coroutines on _menuClient, and each step is
 * yielded in turn, so the catalog and collection are loaded before any list is drawn. Shared
 * fields carry state between calls: _lastListings and _marketSearchText let a search redraw the
 * list without refetching, and _buyListingId, _buyOfferId, _buyPrice, _buyWish and _buyPicks hold
 * the pending purchase from OpenBuy through RebuildBuyUI to DoBuy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TorneRex.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace TorneRex.Presentation
{
    public sealed partial class MenuUI : MonoBehaviour
    {
        /// <summary>
        /// Creates the Market, CreateListing, Buy, Trade and TradeInvite panels under _root and
        /// keeps references to the controls that later code updates. The three overlay panels (Buy,
        /// Trade, TradeInvite) are deactivated at the end of their setup, so they stay hidden until
        /// something activates them.
        /// </summary>
        private void BuildTradeUI()
        {
            _pMarket = UIKit.ScreenPanel(_root, "Market").gameObject;
            BannerLabel(_pMarket.transform, "MARKETPLACE", 44, UIKit.Accent, 18f, 56f);
            CornerButton(_pMarket.transform, "BACK", new Vector2(0f, 1f), new Vector2(16f, -16f), new Vector2(BottomBarH, 44f), delegate
            {
                Show(Screen.Main);
            });
            CornerButton(_pMarket.transform, "+ SELL POGS", new Vector2(1f, 1f), new Vector2(-16f, -16f), new Vector2(220f, 44f), delegate
            {
                Show(Screen.CreateListing);
            });
            _mTabBrowse = TabButton(_pMarket.transform, "BROWSE", -90f, delegate
            {
                SetMarketTab(0);
            });
            _mTabMine = TabButton(_pMarket.transform, "MY LISTINGS", 90f, delegate
            {
                SetMarketTab(1);
            });
            StyleTab(_mTabBrowse, active: true);
            StyleTab(_mTabMine, active: false);
            _marketStatus = UIKit.Label(_pMarket.transform, "", 20, new Color(0.8f, 0.85f, 0.9f), TextAnchor.UpperCenter);
            _marketStatus.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 118f, 28f);
            _marketSearch = UIKit.Input(_pMarket.transform, "", 38, "search pogs by name…");
            RectTransform marketSearchRt = (RectTransform)_marketSearch.transform;
            // The pivot and both anchors are set to the top-right corner, so the offset (-16, -70)
            // places the box's top-right corner 16 px in from the right edge and 70 px down, below
            // the corner buttons.
            marketSearchRt.pivot = (marketSearchRt.anchorMin = (marketSearchRt.anchorMax = new Vector2(1f, 1f)));
            marketSearchRt.anchoredPosition = new Vector2(-16f, -70f);
            marketSearchRt.sizeDelta = new Vector2(260f, 38f);
            if (_marketSearch.textComponent != null)
            {
                _marketSearch.textComponent.fontSize = 17;
            }
            // Typing re-filters the cached _lastListings instead of fetching again. Before the
            // first fetch nothing is redrawn, but the trimmed text is still stored and applied by
            // the next BuildMarketUI call. The mine flag is derived from the current tab.
            _marketSearch.onValueChanged.AddListener(delegate(string s)
            {
                _marketSearchText = (s ?? "").Trim();
                if (_lastListings != null)
                {
                    BuildMarketUI(_lastListings, _marketTab == 1);
                }
            });
            _marketContent = UIKit.ScrollColumn(Body(_pMarket.transform, 154f, 24f), 10f, 12);
            _pCreateListing = UIKit.ScreenPanel(_root, "CreateListing").gameObject;
            BannerLabel(_pCreateListing.transform, "CREATE LISTING", 44, UIKit.Accent, 18f, 56f);
            CornerButton(_pCreateListing.transform, "BACK", new Vector2(0f, 1f), new Vector2(16f, -16f), new Vector2(BottomBarH, 44f), delegate
            {
                Show(Screen.Market);
            });
            CornerButton(_pCreateListing.transform, "PUBLISH", new Vector2(1f, 1f), new Vector2(-16f, -16f), new Vector2(180f, 44f), delegate
            {
                StartCoroutine(DoCreateListing());
            });
            _clStatus = UIKit.Label(_pCreateListing.transform, "", 19, new Color(0.95f, 0.85f, 0.45f), TextAnchor.UpperCenter);
            _clStatus.rectTransform.SetInsetAndSizeFromParentEdge(RectTransform.Edge.Top, 70f, 26f);
            _clTabOffer = CornerButton(_pCreateListing.transform, "OFFER", new Vector2(0.5f, 1f), new Vector2(-92f, -100f), new Vector2(176f, 40f), delegate
            {
                SetClTab(0);
            });
            _clTabWish = CornerButton(_pCreateListing.transform, "WISHLIST", new Vector2(0.5f, 1f), new Vector2(92f, -100f), new Vector2(176f, 40f), delegate
            {
                SetClTab(1);
            });
            StyleTab(_clTabOffer, active: true);
            StyleTab(_clTabWish, active: false);
            _clSearch = UIKit.Input(_pCreateListing.transform, "", 42, "search pogs by name…");
            RectTransform clSearchRt = (RectTransform)_clSearch.transform;
            clSearchRt.pivot = (clSearchRt.anchorMin = (clSearchRt.anchorMax = new Vector2(0.5f, 1f)));
            clSearchRt.anchoredPosition = new Vector2(0f, -150f);
            clSearchRt.sizeDelta = new Vector2(560f, 42f);
            // Unlike the market search, this always rebuilds at once, because BuildCreateListingUI
            // reads _clSearchText directly.
            _clSearch.onValueChanged.AddListener(delegate(string s)
            {
                _clSearchText = (s ?? "").Trim();
                BuildCreateListingUI();
            });
            _clContent = UIKit.ScrollColumn(Body(_pCreateListing.transform, 202f, 24f), 10f, 12);
            _pBuy = UIKit.FullPanel(_root, "Buy", new Color(0f, 0f, 0f, 0.82f)).gameObject;
            RectTransform buyCard = UIKit.Card(_pBuy.transform, 700f, 14f);
            UIKit.Label(buyCard, "BUY POG", 30, UIKit.Accent, TextAnchor.MiddleCenter);
            _buyStatus = UIKit.Label(buyCard, "", 19, Color.white, TextAnchor.MiddleCenter);
            // The extra host object carries a LayoutElement with a preferred height of 320, so the
            // scrolling pay list gets a fixed height inside the buy card.
            GameObject buyGridHost = new GameObject("BuyGridHost", typeof(RectTransform));
            RectTransform buyGridHostRt = (RectTransform)buyGridHost.transform;
            buyGridHostRt.SetParent(buyCard, worldPositionStays: false);
            buyGridHost.AddComponent<LayoutElement>().preferredHeight = 320f;
            _buyGrid = UIKit.ScrollColumn(buyGridHostRt, 6f, 8);
            RectTransform buyButtons = Row(buyCard, 52f);
            // The confirm button is kept in _buyConfirm so that RebuildBuyUI and DoBuy can enable
            // it only when the pick count matches the price.
            _buyConfirm = RowButton(buyButtons, "CONFIRM BUY", 240f, delegate
            {
                StartCoroutine(DoBuy());
            });
            RowButton(buyButtons, "CANCEL", 150f, delegate
            {
                _pBuy.SetActive(false);
            });
            _pBuy.SetActive(false);
            _pTrade = UIKit.FullPanel(_root, "Trade", new Color(0f, 0f, 0f, 0.86f)).gameObject;
            GameObject tradeBox = new GameObject("TradeBox", typeof(RectTransform), typeof(Image));
            RectTransform tradeBoxRt = (RectTransform)tradeBox.transform;
            tradeBoxRt.SetParent(_pTrade.transform, worldPositionStays: false);
            // The trade box is a fixed 1060×680 frame centred on the screen. The content below
            // splits it by anchor fractions: the left half holds your offer in the top 54% and the
            // collection picker under y = 0.46, and the right half holds their offer.
            tradeBoxRt.pivot = (tradeBoxRt.anchorMin = (tradeBoxRt.anchorMax = new Vector2(0.5f, 0.5f)));
            tradeBoxRt.sizeDelta = new Vector2(1060f, 680f);
            Image tradeBoxImg = tradeBox.GetComponent<Image>();
            tradeBoxImg.sprite = UISkin.RoundedFrame(22, 3);
            tradeBoxImg.type = Image.Type.Sliced;
            tradeBoxImg.color = UISkin.Panel;
            _tradeHeading = AnchoredLabel(tradeBox.transform, "TRADE", 32, UIKit.Accent, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(24f, -58f), new Vector2(-24f, -14f), TextAnchor.MiddleCenter);
            _tradeLockState = AnchoredLabel(tradeBox.transform, "", 20, Color.white, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(24f, -94f), new Vector2(-24f, -60f), TextAnchor.MiddleCenter);
            AnchoredLabel(tradeBox.transform, "YOUR OFFER", 20, new Color(0.72f, 0.78f, 0.85f), new Vector2(0f, 1f), new Vector2(0.5f, 1f), new Vector2(24f, -124f), new Vector2(-12f, -96f), TextAnchor.UpperLeft);
            _tradeMineCol = UIKit.ScrollColumn(SubRect(tradeBox.transform, new Vector2(0f, 0.46f), new Vector2(0.5f, 1f), new Vector2(24f, 6f), new Vector2(-12f, -126f)), 6f, 8);
            AnchoredLabel(tradeBox.transform, "TAP TO ADD FROM YOUR COLLECTION", 16, new Color(0.66f, 0.72f, 0.8f), new Vector2(0f, 0.46f), new Vector2(0.5f, 0.46f), new Vector2(24f, -28f), new Vector2(-12f, -2f), TextAnchor.UpperLeft);
            // The bottom offset of 64 keeps the picker above the LOCK button and the status label,
            // which sit 16 px up from the box's bottom edge.
            _tradeAddGrid = UIKit.ScrollColumn(SubRect(tradeBox.transform, new Vector2(0f, 0f), new Vector2(0.5f, 0.46f), new Vector2(24f, 64f), new Vector2(-12f, -30f)), 6f, 8);
            AnchoredLabel(tradeBox.transform, "THEIR OFFER", 20, new Color(0.72f, 0.78f, 0.85f), new Vector2(0.5f, 1f), new Vector2(1f, 1f), new Vector2(12f, -124f), new Vector2(-24f, -96f), TextAnchor.UpperLeft);
            _tradeTheirsCol = UIKit.ScrollColumn(SubRect(tradeBox.transform, new Vector2(0.5f, 0f), new Vector2(1f, 1f), new Vector2(12f, 64f), new Vector2(-24f, -126f)), 6f, 8);
            _tradeLockBtn = CornerButton(tradeBox.transform, "LOCK", new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(260f, 48f), delegate
            {
                StartCoroutine(ToggleTradeLock());
            });
            CornerButton(tradeBox.transform, "CANCEL", new Vector2(1f, 0f), new Vector2(-20f, 16f), new Vector2(160f, 48f), CancelTradeWindow);
            _tradeStatus = AnchoredLabel(tradeBox.transform, "", 16, new Color(0.95f, 0.8f, 0.5f), new Vector2(0f, 0f), new Vector2(0.5f, 0f), new Vector2(24f, 16f), new Vector2(-12f, 52f), TextAnchor.MiddleLeft);
            _pTrade.SetActive(false);
            _pTradeInvite = UIKit.FullPanel(_root, "TradeInvite", new Color(0f, 0f, 0f, 0.82f)).gameObject;
            RectTransform inviteCard = UIKit.Card(_pTradeInvite.transform, 600f, 14f);
            UIKit.Label(inviteCard, "TRADE REQUEST", 28, UIKit.Accent, TextAnchor.MiddleCenter);
            _tradeInviteLabel = UIKit.Label(inviteCard, "", 22, Color.white, TextAnchor.MiddleCenter);
            RectTransform inviteButtons = Row(inviteCard, 54f);
            RowButton(inviteButtons, "ACCEPT", 200f, delegate
            {
                StartCoroutine(AcceptTradeInvite());
            });
            RowButton(inviteButtons, "DECLINE", 160f, delegate
            {
                StartCoroutine(DeclineTradeInvite());
            });
            _pTradeInvite.SetActive(false);
        }

        /// <summary>
        /// The market needs a logged-in session and sends the user to Login otherwise. Each open
        /// resets to the Browse tab before loading.
        /// </summary>
        private void OpenMarket()
        {
            if (!AuthSession.LoggedIn)
            {
                Show(Screen.Login);
                return;
            }
            EnsureMenuClient();
            _marketTab = 0;
            StyleTab(_mTabBrowse, active: true);
            StyleTab(_mTabMine, active: false);
            _marketStatus.text = "loading…";
            ShowLoading(_pMarket.transform, OpenMarket);
            StartCoroutine(LoadMarketThen());
        }

        /// <summary>
        /// The order matters. The catalog loads first so offer def ids can resolve to names and
        /// tiles. The collection loads next so ownership counts are current. Listings load last.
        /// Collection errors go to an empty callback and do not stop the sequence, and HideLoading
        /// runs only after all three steps have been yielded.
        /// </summary>
        private IEnumerator LoadMarketThen()
        {
            yield return LoadCatalog();
            yield return _menuClient.FetchCollection(ApplyCollection, delegate
            {
            });
            yield return RefreshMarket();
            HideLoading();
        }

        /// <summary>
        /// Tab 0 is Browse and tab 1 is My Listings. The search text is kept, so the new tab's
        /// results are filtered by it too.
        /// </summary>
        private void SetMarketTab(int tab)
        {
            _marketTab = tab;
            StyleTab(_mTabBrowse, tab == 0);
            StyleTab(_mTabMine, tab == 1);
            _marketStatus.text = "loading…";
            StartCoroutine(RefreshMarket());
        }

        private IEnumerator RefreshMarket()
        {
            // My Listings uses FetchMyListings with only a result callback. Browse uses
            // FetchListings, which also has an error callback that writes the message into the
            // status label.
            if (_marketTab == 1)
            {
                yield return _menuClient.FetchMyListings(delegate(ListingsResp r)
                {
                    BuildMarketUI(r, mine: true);
                });
            }
            else
            {
                yield return _menuClient.FetchListings(null, delegate(ListingsResp r)
                {
                    BuildMarketUI(r, mine: false);
                }, delegate(string e)
                {
                    _marketStatus.text = e;
                });
            }
        }

        /// <summary>
        /// A null or empty wish list reads as "(any)". Otherwise each id is mapped through DefName,
        /// so ["a","b"] becomes "&lt;name of a&gt;, &lt;name of b&gt;".
        /// </summary>
        private string WishText(string[] wants)
        {
            if (wants != null && wants.Length != 0)
            {
                return string.Join(", ", wants.Select(DefName));
            }
            return "(any)";
        }

        /// <summary>
        /// The response is cached in _lastListings before anything else, so a later search can
        /// redraw from it. A null response or null listings array counts as empty.
        /// </summary>
        private void BuildMarketUI(ListingsResp resp, bool mine)
        {
            _lastListings = resp;
            ClearChildren(_marketContent);
            ListingData[] listings = resp?.listings ?? Array.Empty<ListingData>();
            // The empty check runs before the search filter, so "no listings at all" and "none
            // match" show different messages.
            if (listings.Length == 0)
            {
                _marketStatus.text = (mine ? "You have no active listings — tap + SELL POGS." : "No listings yet — be the first to + SELL POGS.");
                return;
            }
            if (!string.IsNullOrEmpty(_marketSearchText))
            {
                // A listing survives the search only if at least one unsold offer's name contains
                // the text, ignoring case. Sold offers never make a listing match.
                listings = listings.Where((ListingData l) => (l.offers ?? Array.Empty<OfferData>()).Any((OfferData of) => !of.sold && (DefName(of.defId) ?? "").IndexOf(_marketSearchText, StringComparison.OrdinalIgnoreCase) >= 0)).ToArray();
                if (listings.Length == 0)
                {
                    _marketStatus.text = "No listings match \"" + _marketSearchText + "\".";
                    return;
                }
            }
            // The count reflects the filtered list, for example "1 listing on the market" or "3
            // active listings".
            _marketStatus.text = (mine ? $"{listings.Length} active listing{((listings.Length == 1) ? "" : "s")}" : $"{listings.Length} listing{((listings.Length == 1) ? "" : "s")} on the market");
            foreach (ListingData listing in listings)
            {
                string header = (listing.mine ? "Your listing" : ("Seller: " + listing.seller)) + "    accepts as payment: " + WishText(listing.wantDefs);
                if (!listing.mine)
                {
                    header += "    ·  tap a pog to buy";
                }
                UIKit.SectionHeader(_marketContent, header);
                // A tile grid is added for every listing. Offers whose def is missing from the
                // catalog are not placed in this grid but appended to _marketContent as text rows
                // after it.
                RectTransform grid = UIKit.GridSection(_marketContent, new Vector2(BottomBarH, 160f), new Vector2(12f, 12f));
                bool anyUnsold = false;
                OfferData[] offers = listing.offers ?? Array.Empty<OfferData>();
                for (int j = 0; j < offers.Length; j++)
                {
                    OfferData of = offers[j];
                    if (!of.sold)
                    {
                        anyUnsold = true;
                        PogDefData def = _catalogData?.defs?.FirstOrDefault((PogDefData x) => x.id == of.defId);
                        string price = $"{of.price}p";
                        if (def != null)
                        {
                            // The tile is added even on your own listing, but its tap does nothing
                            // there. Only other sellers' offers open the buy overlay.
                            MakeTradeTile(grid, def, delegate
                            {
                                if (!listing.mine)
                                {
                                    OpenBuy(listing, of);
                                }
                            }, true, false, price);
                            // Skipping ahead here means an offer with a known def gets a tile only
                            // and no fallback row.
                            continue;
                        }
                        RectTransform row = Row(_marketContent, 50f);
                        // The price counts wishlist pogs, so a price of 1 reads "1 wishlist pog"
                        // and a price of 3 reads "3 wishlist pogs". Tiles show the same number as
                        // "3p".
                        RowLabel(row, $"{DefName(of.defId)}  —  {of.price} wishlist pog{((of.price == 1) ? "" : "s")}", Color.white);
                        if (!listing.mine)
                        {
                            RowButton(row, "BUY", 90f, delegate
                            {
                                OpenBuy(listing, of);
                            });
                        }
                    }
                }
                // When every offer of the listing is sold, this note is shown so the header does
                // not appear over an empty grid.
                if (!anyUnsold)
                {
                    UIKit.Label(_marketContent, "(all offers sold)", 15, new Color(0.7f, 0.72f, 0.78f), TextAnchor.MiddleCenter);
                }
                if (listing.mine)
                {
                    RectTransform cancelRow = Row(_marketContent, 46f);
                    RowLabel(cancelRow, "", Color.white);
                    RowButton(cancelRow, "CANCEL LISTING", 200f, delegate
                    {
                        StartCoroutine(DoCancelListing(listing.id));
                    });
                }
            }
        }

        /// <summary>
        /// The collection and the market are refetched whether or not the cancel succeeded. The
        /// failure message is written after RefreshMarket, because BuildMarketUI sets the status
        /// label and would otherwise replace it.
        /// </summary>
        private IEnumerator DoCancelListing(string id)
        {
            bool cancelled = false;
            yield return _menuClient.CancelListing(id, delegate(bool ok)
            {
                cancelled = ok;
            });
            yield return _menuClient.FetchCollection(ApplyCollection, delegate
            {
            });
            yield return RefreshMarket();
            if (!cancelled) _marketStatus.text = "couldn't cancel that listing";
        }

        /// <summary>
        /// The listing and offer are copied into fields that DoBuy reads later, and picks from any
        /// earlier purchase are cleared. SetAsLastSibling draws the overlay above the other panels
        /// under the same parent.
        /// </summary>
        private void OpenBuy(ListingData listing, OfferData offer)
        {
            _buyListingId = listing.id;
            _buyOfferId = offer.offerId;
            _buyPrice = offer.price;
            _buyWish = listing.wantDefs ?? Array.Empty<string>();
            _buyPicks.Clear();
            _pBuy.transform.SetAsLastSibling();
            _pBuy.SetActive(true);
            RebuildBuyUI(offer);
        }

        /// <summary>
        /// _buyPicks holds one entry per pog paid, and repeats are allowed. For ["a","a","b"],
        /// BuyPicked("a") returns 2.
        /// </summary>
        private int BuyPicked(string def)
        {
            int count = 0;
            foreach (string buyPick in _buyPicks)
            {
                if (buyPick == def)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// The whole list is rebuilt from scratch after every + or − press, so the labels and the
        /// confirm state always match _buyPicks.
        /// </summary>
        private void RebuildBuyUI(OfferData offer)
        {
            ClearChildren(_buyGrid);
            PogDefData offerDef = _catalogData?.defs?.FirstOrDefault((PogDefData x) => x.id == offer.defId);
            RectTransform headerRow = Row(_buyGrid, 56f);
            if (offerDef != null)
            {
                AddRowThumb(headerRow, offerDef, 50f);
            }
            RowLabel(headerRow, $"Buying <b>{DefName(offer.defId)}</b>  —  pay <color=#f2d933>{_buyPrice} wishlist pog{((_buyPrice == 1) ? "" : "s")}</color>, choose which:", Color.white);
            // Payable choices are the distinct wanted defs the player owns at least one of. Wanted
            // defs the player lacks are not listed at all.
            List<string> payable = (from d in _buyWish.Distinct()
                where _owned.TryGetValue(d, out var value) && value > 0
                select d).ToList();
            if (payable.Count == 0)
            {
                UIKit.Label(_buyGrid, "You own none of the pogs this seller wants.", 17, new Color(0.9f, 0.7f, 0.6f), TextAnchor.MiddleCenter);
            }
            foreach (string def in payable)
            {
                // The indexer cannot miss here, because every entry in payable passed the
                // TryGetValue check above.
                int own = _owned[def];
                PogDefData wantDef = _catalogData?.defs?.FirstOrDefault((PogDefData x) => x.id == def);
                RectTransform row = Row(_buyGrid, 56f);
                if (wantDef != null)
                {
                    AddRowThumb(row, wantDef, 46f);
                }
                RowLabel(row, $"{DefName(def)}  <color=#9aa0aa>have {own}</color>  ·  <color=#f2d933>{BuyPicked(def)} chosen</color>", Color.white);
                RowButton(row, "−", 48f, delegate
                {
                    // Only one copy is removed per press. LastIndexOf finds the most recent pick
                    // of this def.
                    int index = _buyPicks.LastIndexOf(def);
                    if (index >= 0)
                    {
                        _buyPicks.RemoveAt(index);
                        RebuildBuyUI(offer);
                    }
                });
                RowButton(row, "+", 48f, delegate
                {
                    // Each def is capped at the number owned, and the total is capped at the
                    // price. With a price of 3 and 2 of "a" owned, "+" on "a" works twice, then
                    // "b" can add one more, and any further press is ignored.
                    if (BuyPicked(def) < own && _buyPicks.Count < _buyPrice)
                    {
                        _buyPicks.Add(def);
                        RebuildBuyUI(offer);
                    }
                });
            }
            int count = _buyPicks.Count;
            _buyStatus.text = $"selected {count} / {_buyPrice}";
            if (_buyConfirm != null)
            {
                // Confirm is enabled only when exactly the price has been chosen. One pick short
                // of 3 leaves it disabled.
                _buyConfirm.interactable = count == _buyPrice;
            }
        }

        /// <summary>
        /// The count is checked again here because the coroutine starts from a button press
        /// regardless of state. Confirm is disabled during the request so a second tap cannot start
        /// another purchase.
        /// </summary>
        private IEnumerator DoBuy()
        {
            if (_buyPicks.Count != _buyPrice)
            {
                yield break;
            }
            _buyStatus.text = "buying…";
            if (_buyConfirm != null)
            {
                _buyConfirm.interactable = false;
            }
            // r stays null unless BuyOffer invokes the result callback. A null r falls through to
            // the generic failure message.
            BuyResp r = null;
            yield return _menuClient.BuyOffer(_buyListingId, new BuyBody
            {
                offerId = _buyOfferId,
                payDefs = _buyPicks.ToArray()
            }, delegate(BuyResp x)
            {
                r = x;
            });
            if (r != null && r.bought)
            {
                _pBuy.SetActive(false);
                // The collection is refetched before the market so ownership reflects the spent
                // and received pogs. The success text is set after RefreshMarket, because
                // BuildMarketUI would otherwise overwrite it with the listing count.
                yield return _menuClient.FetchCollection(ApplyCollection, delegate
                {
                });
                yield return RefreshMarket();
                _marketStatus.text = "Bought " + DefName(r.defId) + "!";
                AudioKit.Success();
            }
            else
            {
                // An ALREADY_SOLD error gets its own hint. Otherwise the server message is shown,
                // or a generic line when there is none. Confirm is re-enabled so the user can
                // adjust their picks and retry.
                _buyStatus.text = ((r?.error == "ALREADY_SOLD") ? "already sold — try another" : (string.IsNullOrEmpty(r?.message) ? "couldn't buy — it may be gone" : r.message));
                if (_buyConfirm != null)
                {
                    _buyConfirm.interactable = true;
                }
                AudioKit.Error();
            }
        }

        /// <summary>
        /// Opening always starts a fresh draft: both draft lists are emptied, the Offer tab is
        /// selected and the search is cleared.
        /// </summary>
        private void OpenCreateListing()
        {
            if (!AuthSession.LoggedIn)
            {
                Show(Screen.Login);
                return;
            }
            EnsureMenuClient();
            _offerDraft.Clear();
            _wantDraft.Clear();
            _clTab = 0;
            StyleTab(_clTabOffer, active: true);
            StyleTab(_clTabWish, active: false);
            _clSearchText = "";
            if (_clSearch != null)
            {
                // SetTextWithoutNotify clears the box without firing onValueChanged, whose
                // listener would call BuildCreateListingUI before the catalog and collection have
                // loaded.
                _clSearch.SetTextWithoutNotify("");
            }
            _clStatus.text = "loading…";
            StartCoroutine(LoadCreateListingThen());
        }

        /// <summary>
        /// The catalog and collection are loaded before the first build, in the same order as the
        /// market. Collection errors are ignored.
        /// </summary>
        private IEnumerator LoadCreateListingThen()
        {
            yield return LoadCatalog();
            yield return _menuClient.FetchCollection(ApplyCollection, delegate
            {
            });
            BuildCreateListingUI();
        }

        private void SetClTab(int tab)
        {
            _clTab = tab;
            StyleTab(_clTabOffer, tab == 0);
            StyleTab(_clTabWish, tab == 1);
            BuildCreateListingUI();
        }

        /// <summary>
        /// Groups the defs that pass include under one section per set, in catalog set order, and
        /// places leftovers under "Other". The result is the number of tiles created.
        /// </summary>
        private int RenderTilesBySet(RectTransform host, string search, Func<PogDefData, bool> include, Action<RectTransform, PogDefData> tile, bool showOwnership)
        {
            HashSet<string> shown = new HashSet<string>();
            int count = 0;
            // The original filter is captured in inc before include is reassigned. A lambda that
            // called include directly would call itself and never end.
            if (!string.IsNullOrEmpty(search)) { Func<PogDefData, bool> inc = include; include = x => inc(x) && (x.displayName ?? "").IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0; }
            SetData[] sets = _catalogData.sets ?? Array.Empty<SetData>();
            foreach (SetData set in sets)
            {
                // shown.Add is the last condition, so a def is marked only after it matches this
                // set and the filter. Each def can therefore appear in one section only, and
                // ToList forces the side effect at once.
                List<PogDefData> setDefs = _catalogData.defs.Where((PogDefData x) => x.setId == set.id && include(x) && shown.Add(x.id)).ToList();
                string header = set.name;
                if (showOwnership)
                {
                    // Ownership totals count every def in the set and ignore the search and
                    // filter. A set of 10 with 3 owned reads "(you own 3/10)" even if the search
                    // shows just one tile.
                    int setTotal = _catalogData.defs.Count((PogDefData x) => x.setId == set.id);
                    int setOwned = _catalogData.defs.Count((PogDefData x) => x.setId == set.id && (_owned.TryGetValue(x.id, out var value) ? value : 0) > 0);
                    header = $"{set.name}   (you own {setOwned}/{setTotal})";
                }
                // Sets with no matching defs produce no header, because AddSetSection returns
                // without adding anything for an empty list.
                AddSetSection(header, setDefs);
            }
            // "Other" collects the matching defs no set section claimed, such as those whose setId
            // matches no listed set. It must run after the loop so that shown is complete.
            AddSetSection("Other", _catalogData.defs.Where((PogDefData x) => !shown.Contains(x.id) && include(x)).ToList());
            return count;

            void AddSetSection(string header, List<PogDefData> defs)
            {
                if (defs.Count != 0)
                {
                    UIKit.SectionHeader(host, header);
                    RectTransform parent = UIKit.GridSection(host, new Vector2(118f, 150f), new Vector2(10f, 10f));
                    foreach (PogDefData it in defs)
                    {
                        tile(parent, it);
                        // count is captured by this local function, so the returned total includes
                        // tiles from every set section and from "Other".
                        count++;
                    }
                }
            }
        }
    }
}
