/*
 * Runs a four-seat 101 Okey table on top of OkeyTableBase, with seat 0 as the human and every
 * other turn played through Okey101Bot; the same bot code also plays seat 0 when AutoPlayHuman is
 * set. Control runs StartMatch → StartHand → AfterDeal → Advance. Advance either shows the hand
 * result, starts a BotTurn coroutine or waits for input. Taps, double taps, drops and HUD buttons
 * first check the turn and phase so they can show a toast, then call Okey101Game. Every change
 * ends in Layout and RefreshHud, and a successful human discard calls Advance again. All rule
 * state lives in the game object; the controller keeps only the flags that gate input and
 * coroutines.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

using System;
namespace BradaRo.Okey
{
    /// <summary>
    /// Implements the base table's hooks for the 101 variant. Aces count low here, and the rack
    /// sorts by points only until the human opens.
    /// </summary>
    public sealed class Okey101Controller : OkeyTableBase
    {
        private Okey101Game game;
        /// <summary>
        /// Holds the pile size taken right after dealing and before any draw. It is exposed through
        /// PileInitialCount.
        /// </summary>
        private int pileInitialCount;
        /// <summary>
        /// True while a BotTurn coroutine is running. Tick checks it so autoplay for seat 0 does
        /// not start a second, overlapping turn.
        /// </summary>
        private bool botRunning;
        private Button openButton;
        private Button pairsButton;
        private Button returnButton;
        private Button selectButton;
        protected override OkeyVariant Variant => OkeyVariant.YuzBir;

        protected override bool HasGame => game != null;

        /// <summary>
        /// Returns -1 when there is no game or the hand is over, so no seat is treated as holding
        /// the turn.
        /// </summary>
        protected override int TurnSeat => game == null || game.HandOver ? -1 : game.Current;

        protected override List<int> MyHand => game.Hands[0];

        protected override int OkeyKindNow => game.OkeyKind;

        protected override int PileInitialCount => pileInitialCount;

        protected override bool AceHigh => false;

        protected override bool SortByPoints => game.Opened[0] == Okey101Open.None;

        protected override bool PileLabelOnLeft => true;

        /// <summary>
        /// Human input is accepted only when every gate passes: it is seat 0's turn, no deal
        /// animation is running, no dialog is open and autoplay is off.
        /// </summary>
        private bool MyTurn => game != null && !game.HandOver && game.Current == 0 && !dealing && !hud.DialogOpen && !AutoPlayHuman;

        /// <summary>
        /// The Discard phase begins after drawing. Opening, laying off and discarding all happen in
        /// it.
        /// </summary>
        private bool MyPlayPhase => MyTurn && game.Phase == OkeyTurnPhase.Discard;

        protected override void OnHudCreated()
        {
            // The four actions share the HUD action row. The select button is 1.5 times taller
            // with a fixed 22-point font, because RefreshInfo gives it two-line captions. The
            // return button stays hidden until RefreshHud finds a taken discard in hand.
            openButton = hud.AddActionButton("EL AÇ", () => OpenMelds(false));
            pairsButton = hud.AddActionButton("ÇİFT AÇ", OpenPairs);
            returnButton = hud.AddActionButton("GERİ BIRAK", ReturnTaken);
            selectButton = hud.AddActionButton("SEÇİLEN PERLERİ AÇ", ToggleSelectMode);
            var selectRect = (RectTransform)selectButton.transform;
            selectRect.sizeDelta = new Vector2(selectRect.sizeDelta.x, selectRect.sizeDelta.y * 1.5f);
            var selectLabel = selectButton.GetComponentInChildren<TMP_Text>();
            selectLabel.enableAutoSizing = false;
            selectLabel.fontSize = 22;
            returnButton.gameObject.SetActive(false);
        }

        protected override void StartMatch()
        {
            // Passes Environment.TickCount to the game, so the value differs from match to match.
            game = new Okey101Game(Environment.TickCount);
            StartHand();
        }

        private void StartHand()
        {
            // Stops any pending bot turn or hand-over routine from the previous hand. botRunning
            // is reset by hand because a stopped BotTurn never reaches its own reset.
            StopAllCoroutines();
            botRunning = false;
            game.StartHand();
            dragged = null;
            pileInitialCount = game.DrawPile.Count;
            ArrangeDealtHand();
            GatherTiles();
            // dealing blocks MyTurn, Tick and the select button until AfterDeal clears it.
            // Layout(deal: true) staggers the rack tiles while the flag is set.
            dealing = true;
            Layout(deal: true);
            RefreshHud();
            StartCoroutine(AfterDeal());
        }

        private IEnumerator AfterDeal()
        {
            // Waits 1.9 seconds so the staggered deal animation can play before the first turn
            // starts.
            yield return new WaitForSeconds(1.9f);
            dealing = false;
            Advance();
        }

        private void Advance()
        {
            // Runs after the deal and after every completed turn. When it is seat 0's turn without
            // autoplay, it only refreshes the HUD and returns, leaving the next move to input
            // handlers.
            RefreshHud();
            if (game.HandOver)
            {
                StartCoroutine(HandOverRoutine());
                return;
            }
            if (game.Current != 0 || AutoPlayHuman)
            {
                StartCoroutine(BotTurn(game.Current));
            }
        }

        /// <summary>
        /// Plays a full bot turn: draw, lay melds step by step, then discard. Short waits between
        /// steps let the player follow the moves.
        /// </summary>
        private IEnumerator BotTurn(int player)
        {
            botRunning = true;
            yield return new WaitForSeconds(0.12f);
            if (game.Phase == OkeyTurnPhase.Draw)
            {
                // Takes the neighbour's discard only when the bot wants it. Otherwise it draws
                // from the pile.
                var drew = Okey101Bot.WantsDiscard(game, player)
                    ? game.TakeDiscard()
                    : game.DrawFromPile();
                // A negative result means nothing was drawn, so the pile is tried as a fallback.
                if (drew < 0) game.DrawFromPile();
                Layout();
                RefreshHud();
                yield return new WaitForSeconds(0.22f);
            }
            yield return BotMelds(player);
            var discardTile = Okey101Bot.ChooseDiscard(game, player);
            Okey101Error status = game.Discard(discardTile);
            // The game rejects the discard when a tile taken from the discard row was not laid
            // down this turn. The bot then gives the tile back, which carries the 101 penalty,
            // tries melding again and picks a new discard.
            if (status == Okey101Error.MustUseTakenTile)
            {
                game.ReturnTakenDiscard();
                Layout();
                yield return new WaitForSeconds(0.2f);
                yield return BotMelds(player);
                discardTile = Okey101Bot.ChooseDiscard(game, player);
                status = game.Discard(discardTile);
            }
            // Any other failure is only logged. The turn still ends and Advance moves on.
            if (status != Okey101Error.None)
            {
                Debug.LogWarning("101 okey: bilgisayar taş atamadı: " + status);
            }
            else if (!game.HandOver && game.LastDiscardPenalty != 0)
            {
                // A penalty kind of 1 means the okey was discarded. Any other nonzero kind means a
                // tile that fits a meld on the table was thrown.
                hud.ShowToast(names[player] + (game.LastDiscardPenalty == 1 ? " okey attı" : " işlek taş attı") + ": 101 ceza");
            }
            Layout();
            yield return new WaitForSeconds(0.12f);
            botRunning = false;
            Advance();
        }

        /// <summary>
        /// Repeats MeldStep until it reports no further move, capped at 60 steps. The opening toast
        /// appears once, the first time the player's open state leaves None.
        /// </summary>
        private IEnumerator BotMelds(int player)
        {
            int guard = 0;
            var previous = game.Opened[player];
            while (guard++ < 60 && Okey101Bot.MeldStep(game, player))
            {
                if (previous == Okey101Open.None && game.Opened[player] != Okey101Open.None)
                {
                    hud.ShowToast(names[player] + (game.Opened[player] == Okey101Open.Pairs ? " çift açtı" : " elini açtı"));
                    previous = game.Opened[player];
                }
                Layout();
                RefreshHud();
                yield return new WaitForSeconds(0.2f);
            }
        }

        protected override void Tick()
        {
            // Lets autoplay take over seat 0 once it is free. No drag, dialog, deal or running bot
            // turn may be in progress, and botRunning stops repeated calls from stacking turns.
            if (AutoPlayHuman && !botRunning && !dealing && game != null && game.Current == 0 && !game.HandOver
                && dragged == null && !hud.DialogOpen)
            {
                StartCoroutine(BotTurn(0));
            }
        }

        /// <summary>
        /// Prefixes a plus sign only for positive values: 5 becomes "+5", -101 stays "-101", and 0
        /// stays "0".
        /// </summary>
        private static string Signed(int value) => (value > 0 ? "+" : "") + value;

        /// <summary>
        /// After a one-second pause, explains how the hand ended. It covers three cases: a voided
        /// hand, an exhausted pile (Winner below zero) or a finisher with any score multipliers.
        /// Then it lists each seat's hand score and running total.
        /// </summary>
        private IEnumerator HandOverRoutine()
        {
            yield return new WaitForSeconds(1f);
            int winner = game.Winner;
            string heading, body;
            if (game.HandVoided)
            {
                heading = "El sayılmadı";
                body = "Dört oyuncu da çift açtı: kimse bitemeyeceği için el yeniden dağıtılıyor.";
            }
            else if (winner < 0)
            {
                heading = "Taşlar bitti";
                body = "Kimse bitemedi; elde kalan taşlar ceza yazıldı.";
            }
            else
            {
                heading = winner == 0 ? "Tebrikler, bitirdin!" : names[winner] + " bitti";
                var details = new List<string>();
                if (game.FinishedWithOkey) details.Add("okey atarak");
                if (game.Opened[winner] == Okey101Open.Pairs) details.Add("çiftten");
                if (game.OpenedThisTurn) details.Add("elden");
                body = details.Count > 0
                    ? "Bitiş: " + string.Join(", ", details) + " (puanlar " + game.Multiplier + " kat)"
                    : "Bitiren -101 alır; diğerlerine elde kalan taşlar yazılır.";
            }
            body = "El " + game.HandNumber + "/" + game.HandCount + "  •  " + body + "\n";
            for (int p = 0; p < 4; p++)
            {
                body += names[p] + ": " + Signed(game.HandScores[p]) + "  (toplam " + game.Totals[p] + ")";
                // Puts seats 0 and 1 on the first line and seats 2 and 3 on the second, separated
                // by spaces.
                body += p == 1 ? "\n" : p < 3 ? "        " : "";
            }
            if (game.MatchOver)
            {
                int low = 0;
                // The lowest total wins. The strict comparison gives ties to the lower seat:
                // totals {120, 80, 80, 200} pick seat 1.
                for (int p = 1; p < 4; p++) if (game.Totals[p] < game.Totals[low]) low = p;
                heading = "Oyun bitti: " + (low == 0 ? "kazandın!" : names[low] + " kazandı");
                // Passes a copy of the totals to the dialog instead of the game's own array.
                ShowMatchEnd(heading, body, (int[])game.Totals.Clone(), low, game.HandCount + " el");
            }
            else
            {
                hud.ShowDialog(heading, body, "YENİ EL", StartHand, "MENÜ", GoMenu);
            }
            RefreshHud();
        }
        private void ShowMatchEnd(string heading, string body, int[] totals, int winner, string detail)
        {
            // The share button calls ShareResult and then shows the same end-of-match dialog
            // again, rebuilt from the same arguments.
            hud.ShowDialog(heading, body, "YENİ OYUN", StartMatch, "MENÜ", GoMenu,
                "SONUCU PAYLAŞ", () => { ShareResult(AppGameType.Okey101, totals, true, winner, detail); ShowMatchEnd(heading, body, totals, winner, detail); });
        }
        // Taş çekme: ortadaki desteden ya da soldakinin attığı taştan

        private bool CanDrawWith(int tile, out bool fromDiscard)
        {
            fromDiscard = false;
            // Drawing is allowed only in the Draw phase of the human's own turn.
            if (!MyTurn || game.Phase != OkeyTurnPhase.Draw) return false;
            // Any tile whose location entry is 0 counts as a tap on the pile. The game then
            // supplies the drawn tile itself through DrawFromPile.
            if (location[tile] == 0) return true;
            // Apart from pile tiles, only the discard the game currently offers can be taken.
            fromDiscard = tile == game.AvailableDiscard();
            return fromDiscard;
        }

        private int HumanDraw(bool fromDiscard)
        {
            var drew = fromDiscard ? game.TakeDiscard() : game.DrawFromPile();
            // A negative result means the draw failed, so nothing is placed and no reminder is
            // shown.
            if (drew >= 0) PutInFirstEmptySlot(drew);
            if (drew >= 0 && fromDiscard) hud.ShowToast("Yerden aldığın taşı bu turda masaya açmalısın");
            return drew;
        }

        protected override void HandleTap(int tile)
        {
            if (!CanDrawWith(tile, out var fromDiscard)) return;
            HumanDraw(fromDiscard);
            Layout();
            RefreshHud();
        }

        /// <summary>
        /// Returns the drawn tile, or -1 when drawing is not allowed. Unlike HandleTap it does not
        /// call Layout.
        /// </summary>
        protected override int DrawByDrag(int tile)
        {
            if (!CanDrawWith(tile, out var fromDiscard)) return -1;
            var drew = HumanDraw(fromDiscard);
            RefreshHud();
            return drew;
        }

        private void ReturnTaken()
        {
            // Asks for confirmation because returning the taken tile costs 101 points.
            if (!MyPlayPhase || dragged != null || hud.DialogOpen) return;
            hud.ShowDialog("101 ceza", "Yerden aldığın taşı geri bırakırsan 101 ceza yazılır (federasyon kuralı).",
                "GERİ BIRAK", DoReturnTaken, "VAZGEÇ", null);
        }

        private void DoReturnTaken()
        {
            // Checks the turn again, because the dialog callback runs later than the button press.
            // A negative return from the game means nothing was returned, so the redraw is
            // skipped.
            if (!MyPlayPhase || dragged != null) return;
            if (game.ReturnTakenDiscard() < 0) return;
            Layout();
            RefreshHud();
        }
      // El açma: istakanadaki perleri otomatik bulur, ya da seçilen taşları açar

        private List<List<int>> ValidRackGroups(bool pairs, out int points)
        {
            // Tests each group of neighbouring tiles from RackGroups as a pair or as a meld. It
            // keeps only the valid groups and adds up their Points.
            points = 0;
            var result = new List<List<int>>();
            foreach (var group in RackGroups())
            {
                var meld = pairs
                    ? OkeyMeldRules.TryMakePair(group, game.OkeyKind)
                    : OkeyMeldRules.TryMakeMeld(group, game.OkeyKind, aceHigh: false);
                if (meld != null) { result.Add(group); points += meld.Points; }
            }
            return result;
        }

        /// <summary>
        /// Builds the pair list offered by the pair button and counted in its caption.
        /// </summary>
        private List<List<int>> PairGroups()
        {
            var hand = game.Hands[0];
            int okey = game.OkeyKind;
            var pairs = Okey101Bot.FindPairs(hand, okey);
            // İlk açılışta çift eksikse boştaki okeyler en değerli tekli taşlarla eşlenir
            if (game.Opened[0] == Okey101Open.None && pairs.Count < Okey101Game.MinOpenPairs)
            {
                var used = new HashSet<int>();
                foreach (var pair in pairs) used.UnionWith(pair);
                var spare = new List<int>();
                var spareWilds = new List<int>();
                foreach (int tile in hand)
                {
                    if (used.Contains(tile)) continue;
                    if (OkeyTiles.IsWild(tile, okey)) spareWilds.Add(tile);
                    else spare.Add(tile);
                }
                spare.Sort((a, b) => OkeyMeldRules.TileValue(b, okey).CompareTo(OkeyMeldRules.TileValue(a, okey)));
                if (spare.Remove(game.TakenDiscard)) spare.Insert(0, game.TakenDiscard);
                for (int i = 0; i < spareWilds.Count && i < spare.Count && pairs.Count < Okey101Game.MinOpenPairs; i++)
                    pairs.Add(new List<int> { spare[i], spareWilds[i] });
            }
            // Perle açtıktan sonra çift yoksa okeyli çift aranır
            if (game.Opened[0] != Okey101Open.None && pairs.Count == 0)
                pairs.AddRange(WildPairsAfterOpening(hand, okey));
            // Atacak bir taş kalmalı: elde kalandan fazla çift indirilemez
            while (pairs.Count > 0 && pairs.Count * 2 > hand.Count - 1)
                pairs.RemoveAt(pairs.Count - 1);
            return pairs;
        }

        /// <summary>
        /// Prefers two-tile rack groups that already hold a wild and form a pair, with no tile used
        /// twice. If none exist, it builds one pair from the first wild in hand and the
        /// highest-value non-wild tile.
        /// </summary>
        private List<List<int>> WildPairsAfterOpening(List<int> hand, int okey)
        {
            var pairs = new List<List<int>>();
            var usedAfterOpen = new HashSet<int>();
            foreach (var group in RackGroups())
                if (group.Count == 2 && !usedAfterOpen.Overlaps(group)
                    && (OkeyTiles.IsWild(group[0], okey) || OkeyTiles.IsWild(group[1], okey))
                    && OkeyMeldRules.TryMakePair(group, okey) != null)
                { pairs.Add(new List<int>(group)); usedAfterOpen.UnionWith(group); }
            if (pairs.Count > 0) return pairs;
            int spareWild = -1, spare = -1;            
            int taken = game.TakenDiscard;
            foreach (int tile in hand)
            {
                if (OkeyTiles.IsWild(tile, okey)) { if (spareWild < 0) spareWild = tile; continue; }
                if (spare < 0 || OkeyMeldRules.TileValue(tile, okey) > OkeyMeldRules.TileValue(spare, okey)) spare = tile;
            }
            // Yerden alınan taş eldeyse okeyin eşi o olur
            if (taken >= 0 && hand.Contains(taken) && !OkeyTiles.IsWild(taken, okey)) spare = taken;
            if (spareWild >= 0 && spare >= 0) pairs.Add(new List<int> { spare, spareWild });
            return pairs;
        }

        private void OpenMelds(bool onlySelected)
        {
            // A drag is tolerated only for the selected-melds path, because SelectedPushedUp is
            // triggered by pushing the selection up.
            if (!HasGame || (!onlySelected && dragged != null) || hud.DialogOpen) return;
            if (!MyPlayPhase) { hud.ShowToast(MyTurn ? "Önce taş çek" : "Per açmak için sıranı bekle"); return; }
            if (game.Opened[0] == Okey101Open.Pairs)
            { hud.ShowToast("Çift açtın: yeni per açamazsın, taş işleyebilirsin"); return; }
            List<List<int>> groups;
            int points;
            if (onlySelected)
                groups = SelectedValidGroups(out points);
            else
                groups = ValidRackGroups(pairs: false, out points);
            if (groups.Count == 0)
            { hud.ShowToast(onlySelected ? "Seçili per yok" : "Istakanda yan yana dizili per yok (SERİ DİZ'i dene)"); return; }
            int taken = 0;
            foreach (var group in groups) taken += group.Count;
            // If the groups use every tile but one, the 101 point check is skipped here. For
            // example, 14 of 15 tiles laid opens regardless of the points. The game's own checks
            // still apply through Apply.
            bool exactHand = taken == MyHand.Count - 1;
            if (game.Opened[0] == Okey101Open.None && points < Okey101Game.OpenThreshold && !exactHand)
            { hud.ShowToast((onlySelected ? "Seçili perlerin" : "Perlerin") + " toplamı " + points + ". Açmak için en az 101 gerekli"); return; }
            Apply(game.LayMelds(groups, pairs: false));
            // Select mode is closed after the attempt, whether or not the game accepted the melds.
            SetSelectMode(false);
        }

        /// <summary>
        /// Narrows the valid rack groups to the selected ones and adds up only their meld points.
        /// The total of all groups is discarded.
        /// </summary>
        private List<List<int>> SelectedValidGroups(out int points)
        {
            points = 0;
            List<List<int>> groups;
            int all;
            groups = SelectedGroups(ValidRackGroups(pairs: false, out all));
            foreach (var group in groups) points += OkeyMeldRules.TryMakeMeld(group, game.OkeyKind, false).Points;
            return groups;
        }

        private void ToggleSelectMode()
        {
            if (!HasGame || dragged != null || hud.DialogOpen) return;
            if (SelectMode) { SetSelectMode(false); return; }
            if (game.Opened[0] == Okey101Open.Pairs)
            { hud.ShowToast("Çift açtın: yeni per açamazsın, taş işleyebilirsin"); return; }
            SetSelectMode(true);
            hud.ShowToast("Açmak istediğin perlerin bir taşına dokun, sonra yukarı itip bırak");
        }

        /// <summary>
        /// Only groups that form a valid meld can be selected.
        /// </summary>
        protected override bool CanSelectGroup(List<int> group) =>
            OkeyMeldRules.TryMakeMeld(group, game.OkeyKind, aceHigh: false) != null;

        protected override void SelectedPushedUp() => OpenMelds(true);

        private void OpenPairs()
        {
            if (!HasGame || dragged != null || hud.DialogOpen) return;
            if (!MyPlayPhase) { hud.ShowToast(MyTurn ? "Önce taş çek" : "Çift açmak için sıranı bekle"); return; }
            // After opening with melds, pairs may be laid only if AnyPairOpener(0) reports someone
            // who opened with pairs.
            if (game.Opened[0] == Okey101Open.Melds && !game.AnyPairOpener(0))
            { hud.ShowToast("Masada çift açan yok: elini perle açtığın için çift indiremezsin"); return; }
            var pairs = PairGroups();
            if (pairs.Count == 0) { hud.ShowToast("Elinde çift yok"); return; }
            // Before opening, fewer than MinOpenPairs pairs are refused here, before any call
            // reaches the game.
            if (game.Opened[0] == Okey101Open.None && pairs.Count < Okey101Game.MinOpenPairs)
            { hud.ShowToast(pairs.Count + " çiftin var. Çift açmak için en az 5 çift gerekli"); return; }
            Apply(game.LayMelds(pairs, pairs: true));
        }

        /// <summary>
        /// Turns a game result into screen feedback. It returns true and redraws only for success;
        /// every error becomes a toast and returns false.
        /// </summary>
        private bool Apply(Okey101Error error)
        {
            switch (error)
            {
                case Okey101Error.None:
                    Layout();
                    RefreshHud();
                    return true;
                case Okey101Error.MustKeepOneTile: hud.ShowToast("Atacak bir taş kalmalı: bir taşı elinde tut"); break;
                case Okey101Error.NotOpened: hud.ShowToast("Bunun için önce elini açmalısın"); break;
                case Okey101Error.DoesNotFit: hud.ShowToast("Bu taş o pere işlenmiyor"); break;
                case Okey101Error.MustUseTakenTile: hud.ShowToast("Yerden aldığın taşı açmalısın (ya da 101 cezayla GERİ BIRAK)"); break;
                case Okey101Error.NotEnoughPoints: hud.ShowToast("Açmak için perlerin toplamı en az 101 olmalı"); break;
                case Okey101Error.NotEnoughPairs: hud.ShowToast("Çift açmak için en az 5 çift gerekli"); break;
                case Okey101Error.NoPairOpener: hud.ShowToast("Masada çift açan yok: çift işlenemez"); break;
                case Okey101Error.LayOffLimit: hud.ShowToast("Çift açan bir turda en fazla 2 taş işleyebilir"); break;
                default: hud.ShowToast("Bu hamle şu an yapılamıyor"); break;
            }
            return false;
        }
        protected override float TableDragScale => 1f;
        protected override bool HandleDropOnTable(int tile, Vector2 point)
        {
            if (!MyPlayPhase) return false;
            // First checks for an okey swap. This applies when the tile lands on a meld where it
            // can take the place of an okey held there.
            int meldIndex = OkeyMeldUnder(point, game.Melds, game.OkeyKind);
            if (meldIndex >= 0 && game.OkeySwapTiles(0, tile, meldIndex, out _) != null)
            {
                if (game.Opened[0] == Okey101Open.None)
                { hud.ShowToast("Okeyi almak için önce elini açmalısın"); return false; }
                if (!Apply(game.TakeOkey(tile, meldIndex))) return false;
                // LastOkeyTakenFrom equal to 0 means the okey came from the human's own meld.
                hud.ShowToast(game.LastOkeyTakenFrom == 0 ? "Okeyini geri aldın" : "Okeyi aldın");
                return true;
            }
            // Pere taş işle:
            int best = -1;
            float bestScreen = float.MaxValue, nearestGap = float.MaxValue;
            // Finds the smallest screen distance from the drop point to each meld's tiles.
            // nearestGap tracks the closest meld overall, while best tracks the closest meld that
            // can accept the tile.
            for (int i = 0; i < game.Melds.Count; i++)
            {
                var meld = game.Melds[i];
                float screen = float.MaxValue;
                foreach (int t in meld.Tiles)
                    screen = Mathf.Min(screen, ScreenDistance(point, tiles[t].transform.position));
                nearestGap = Mathf.Min(nearestGap, screen);
                if (screen < bestScreen && OkeyMeldRules.CanLayOff(meld, tile, game.OkeyKind, out _))
                { bestScreen = screen; best = i; }
            }
            // A drop farther than 0.16 from every meld is not aimed at a meld. It returns false
            // with no toast.
            if (nearestGap > 0.16f)
                return false;
            if (game.Opened[0] == Okey101Open.None)
            { hud.ShowToast("Taş işlemek için önce elini açmalısın"); return false; }
            // A meld was nearby, but none that accepts the tile lies within 0.30.
            if (best < 0 || bestScreen > 0.30f) { hud.ShowToast("Bu taş yakındaki perlere işlenmiyor"); return false; }
            if (!Apply(game.LayOff(tile, best))) return false;
            return true;
        }

        // Taş atma: eldeki taşa iki kez dokununca atılır
        
        protected override void HandleDoubleTap(int tile)
        {
            if (!MyTurn) return;
            if (game.Phase != OkeyTurnPhase.Discard) { hud.ShowToast("Önce taş çek"); return; }
            TryDiscard(tile);
        }

        private void TryDiscard(int tile)
        {
            // Discarding is refused while the tile taken from the discard row is still in hand. It
            // must be laid, or returned through GERİ BIRAK.
            if (game.TakenDiscard >= 0 && game.Hands[0].Contains(game.TakenDiscard))
            {
                hud.ShowToast("Yerden aldığın taşı açmalısın (ya da 101 cezayla GERİ BIRAK)");
                Layout();
                return;
            }
            // For a nonzero penalty the discard waits for confirmation in a dialog, and DoDiscard
            // runs only from its button.
            int penalty = game.DiscardPenaltyKind(0, tile);
            if (penalty != 0)
            {
                Layout();
                hud.ShowDialog("101 ceza",
                    penalty == 1
                        ? "Okey atıyorsun. Atarsan 101 ceza yazılır."
                        : "Bu taş masadaki bir pere işleniyor (işlek taş). Atarsan 101 ceza yazılır.",
                    "YİNE DE AT", () => DoDiscard(tile), "VAZGEÇ", null);
                return;
            }
            DoDiscard(tile);
        }

        /// <summary>
        /// A rejected discard shows the error toast and leaves the turn with the human. Only a
        /// successful discard advances the game.
        /// </summary>
        private void DoDiscard(int tile)
        {
            Okey101Error status = game.Discard(tile);
            if (status != Okey101Error.None)
            {
                Apply(status);
                Layout();
                return;
            }
            Layout();
            Advance();
        }
       /// <summary>
       /// Mirrors the checks in HandleDropOnTable so the drag preview appears only where a drop
       /// would succeed. It uses the same 0.16 and 0.30 distance limits.
       /// </summary>
       protected override bool DropPreview(int tile, Vector2 point, out Vector3 position, out float scale)
        {
            position = default;
            scale = 1f;
            if (!MyPlayPhase) return false;
            if (game.Opened[0] == Okey101Open.None) return false;
            int meldIndex = OkeyMeldUnder(point, game.Melds, game.OkeyKind);
            if (meldIndex >= 0 && game.OkeySwapTiles(0, tile, meldIndex, out var swap) != null && swap.Count > 0)
            {
                var at = tiles[swap[0]].transform.position;
                // Puts the preview over the first tile the swap would replace, raised to a height
                // of 0.3.
                position = new Vector3(at.x, 0.3f, at.z);
                return true;
            }
            // Shows no lay-off preview when fewer than two tiles remain, since one must be kept
            // for the discard. A pair opener that has reached PairOpenerLayOffLimit lay-offs this
            // turn also gets none.
            if (game.Hands[0].Count < 2
                || (game.Opened[0] == Okey101Open.Pairs && game.LayOffsThisTurn >= Okey101Game.PairOpenerLayOffLimit))
                return false;
            return LayOffTarget(game.Melds, tile, game.OkeyKind, point, out float screen, out float gap, out position) >= 0
                && gap <= 0.16f && screen <= 0.30f;
        }

        protected override void GetMarkerState(out bool discardHot, out bool takeHot)
        {
            discardHot = MyPlayPhase;
            // The take marker is lit only in the Draw phase, when a discard is actually available.
            takeHot = MyTurn && game.Phase == OkeyTurnPhase.Draw && game.AvailableDiscard() >= 0;
        }

        
        protected override void Layout(bool deal = false)
        {
            int order = 0;
            // During a deal, each call gives the next tile a delay 0.008 seconds longer than the
            // one before. The first tile waits 0.25 seconds and the tenth 0.322 seconds. Only the
            // racks use it, so the pile, indicator, discards and melds move at once.
            float Delay() => deal ? 0.25f + order++ * 0.008f : 0f;
            LayoutPile(game.DrawPile);
            Place(game.IndicatorTile, 1, Okey3DLayout.IndicatorSpot101, Okey3DLayout.FaceUp, Okey3DLayout.TableTileScale);
            LayoutMyRack(Delay);
            for (int bot = 1; bot < 4; bot++) LayoutBotRack(bot, game.Hands[bot], Delay);
            for (int player = 0; player < 4; player++) LayoutDiscards(player, game.Discards[player]);
            LayoutMelds();
        }

        /// <summary>
        /// Lays melds in the order the game holds them. Each owner has a row cursor inside that
        /// owner's meld area, and tiles are centred at half a pitch steps.
        /// </summary>
        private void LayoutMelds()
        {
            var cursorX = new float[4];
            var rowIndex = new int[4];
            for (int p = 0; p < 4; p++) cursorX[p] = Okey3DLayout.MeldAreaOf(p).XMin;
            for (int m = 0; m < game.Melds.Count; m++)
            {
                var meld = game.Melds[m];
                int p = meld.Owner;
                var area = Okey3DLayout.MeldAreaOf(p);
                float width = meld.Tiles.Count * Okey3DLayout.MeldPitch;
                // Wraps to the next row when the meld would pass the area's right edge. A meld is
                // not wrapped when its row is still empty, so an over-wide meld gets a row of its
                // own.
                if (cursorX[p] + width > area.XMax + 0.01f && cursorX[p] > area.XMin + 0.01f)
                {
                    rowIndex[p]++;
                    cursorX[p] = area.XMin;
                }
                float z = area.ZFirst + rowIndex[p] * area.ZStep;
                for (int i = 0; i < meld.Tiles.Count; i++)
                {
                    var target = new Vector3(cursorX[p] + (i + 0.5f) * Okey3DLayout.MeldPitch, 0f, z);
                    Place(meld.Tiles[i], 100 + m, target, Okey3DLayout.FaceUp);
                }
                cursorX[p] += width + Okey3DLayout.MeldGap;
            }
        }

        protected override void OnRackChanged() => RefreshInfo();

        /// <summary>
        /// Keeps the select, open and pair captions up to date. Until the human opens, they show
        /// progress such as "EL AÇ 87/101" and "ÇİFT AÇ 3/5".
        /// </summary>
        private void RefreshInfo()
        {
            if (game == null) return;
            var mine = game.Opened[0];
            // Select mode ends once the human has opened with pairs or the hand is over, since new
            // melds cannot be laid after opening with pairs.
            if (SelectMode && (mine == Okey101Open.Pairs
                || game.HandOver))
                SetSelectMode(false);
            selectButton.gameObject.SetActive(mine != Okey101Open.Pairs && !game.HandOver && !dealing);
            if (SelectMode)
            {
                var selected = SelectedValidGroups(out int selectedPoints);
                OkeyHud.SetCaption(selectButton, mine == Okey101Open.None
                    ? "SEÇİMİ KAPAT\n<size=75%>seçili " + selectedPoints + "/101</size>"
                    : "SEÇİMİ KAPAT");
            }
            else OkeyHud.SetCaption(selectButton, "SEÇİLEN\nPERLERİ AÇ");
            // After opening, or while no hand is in play, the captions drop the progress counts.
            // The open button reads "PER AÇ" once the human has opened with melds.
            if (mine != Okey101Open.None || game.HandOver || dealing)
            {
                OkeyHud.SetCaption(openButton, mine == Okey101Open.Melds ? "PER AÇ" : "EL AÇ");
                OkeyHud.SetCaption(pairsButton, "ÇİFT AÇ");
                return;
            }
            ValidRackGroups(pairs: false, out int points);
            int pairs = PairGroups().Count;
            OkeyHud.SetCaption(openButton, "EL AÇ  " + points + "/101");
            OkeyHud.SetCaption(pairsButton, "ÇİFT AÇ  " + pairs + "/5");
        }

        /// <summary>
        /// Redraws the seat labels, pile count, scores, return button and status line, then
        /// refreshes the action captions.
        /// </summary>
        private void RefreshHud()
        {
            for (int i = 0; i < 4; i++)
            {
                var label = names[i];
                if (game.Opened[i] == Okey101Open.Melds) label += "  • açtı";
                else if (game.Opened[i] == Okey101Open.Pairs) label += "  • çift";
                hud.SetSeat(i, label, !game.HandOver && !dealing && game.Current == i);
            }
            hud.SetPileCount(game.DrawPile.Count);
            hud.SetScores(names, game.Totals);
            // The return button shows only in the play phase while the taken discard is still in
            // hand.
            returnButton.gameObject.SetActive(MyPlayPhase && game.TakenDiscard >= 0 && game.Hands[0].Contains(game.TakenDiscard));
            if (dealing)
                hud.SetStatus("Taşlar dağıtılıyor…");
            else if (game.HandOver)
                hud.SetStatus("El bitti");
            else if (game.Current != 0)
                hud.SetStatus(names[game.Current] + " oynuyor…");
            else if (game.Phase == OkeyTurnPhase.Draw)
                hud.SetStatus("Sıra sende: ortadan ya da solundan taş çek");
            else if (game.Opened[0] == Okey101Open.None)
                hud.SetStatus("Sıra sende: açabiliyorsan aç, sonra sağına taş at");
            else
                hud.SetStatus("Sıra sende: per aç, taş işle ya da sağına taş at");
            RefreshInfo();
        }
    }
}
