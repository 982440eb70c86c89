/*
 * Runs one okey match on the table base, with me at seat 0 and bots at seats 1 to 3. StartMatch
 * makes a new game; StartHand resets the per-hand fields, deals and lays out the tiles, and
 * AfterDeal waits out the deal before calling Advance. Advance is where every move ends up: it
 * either starts HandOverRoutine or starts a BotTurn coroutine, and otherwise waits for my tap,
 * double-tap or drop, which change the game and call Layout and Advance in turn. Layout and
 * RefreshHud read the game together with the dealing, finishTile, reveal and revealSeat fields.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace BradaRo.Okey
{
    /// <summary>
    /// A match of okey on the table: four seats, me against three bots (see
    /// <see cref="Okey3DLayout"/>). Me: tap the pile or the available discard to
    /// draw, double-tap a tile to throw it, drop a tile on the pile or the
    /// indicator to finish. Everyone else plays in the simulation.
    /// </summary>
    public sealed class OkeyGameController : OkeyTableBase
    {
        /// <summary>
        /// Stays null until StartMatch, which is why HasGame, TurnSeat and MyTurn check it.
        /// </summary>
        OkeyGame game;
        /// <summary>
        /// Read at the start of each hand, after the deal, and passed to the base through
        /// PileInitialCount, so it does not shrink as tiles are drawn.
        /// </summary>
        int pileInitialCount;
        /// <summary>
        /// -1 means no finishing throw has been made in this hand; otherwise Layout shows this tile
        /// face down on the finish spot.
        /// </summary>
        int finishTile = -1;
        /// <summary>
        /// -1 means no reveal; Layout swaps a bot's rack for the reveal only when this matches the
        /// seat and reveal is set.
        /// </summary>
        int revealSeat = -1;
        /// <summary>The winner's groups, laid where the middle pile stands.
        /// Null until a bot finishes a hand.</summary>
        List<List<int>> reveal;

        /// <summary>
        /// The share button shares the result and then calls this method again with the same
        /// arguments, so the end-of-match dialog comes back afterwards.
        /// </summary>
        void ShowMatchEnd(string heading, string body, int[] scores, int winner) =>
            hud.ShowDialog(heading, body, "YENİ OYUN", () => StartMatch(),
                "MENÜ", () => GoMenu(),
                "SONUCU PAYLAŞ", () =>
                {
                    ShareResult(AppGameType.Okey, scores, false, winner, "");
                    ShowMatchEnd(heading, body, scores, winner);
                });

        protected override OkeyVariant Variant => OkeyVariant.Standard;
        protected override bool HasGame => game != null;
        /// <summary>
        /// -1 means it is nobody's turn, both before the first match and once a hand is over.
        /// </summary>
        protected override int TurnSeat => game == null || game.HandOver ? -1 : game.Current;
        protected override List<int> MyHand => game.Hands[0];
        protected override int OkeyKindNow => game.OkeyKind;
        protected override int PileInitialCount => pileInitialCount;
        protected override bool AceHigh => true;

        /// <summary>
        /// Every handler for my input checks this, so taps are ignored during the deal, while a
        /// dialog is open and while autoplay runs my seat.
        /// </summary>
        bool MyTurn => game != null && !game.HandOver && game.Current == 0 && !dealing
            && !hud.DialogOpen && !AutoPlayHuman;

        protected override void StartMatch()
        {
            // The seed comes from the tick count, so each match deals differently.
            game = new OkeyGame(System.Environment.TickCount);
            StartHand();
        }

        void StartHand()
        {
            // This stops a bot turn or hand-over routine left over from the last hand; botRunning
            // has to be cleared by hand, because a stopped BotTurn never reaches the line that
            // clears it.
            StopAllCoroutines();
            botRunning = false;
            game.StartHand();
            finishTile = -1;
            reveal = null;
            revealSeat = -1;
            dragged = null;
            // Read after game.StartHand, so it counts the pile that is left once the hands are
            // dealt.
            pileInitialCount = game.DrawPile.Count;
            ArrangeDealtHand();
            GatherTiles();
            // Set before the first Layout and RefreshHud, so the status line shows the deal and
            // MyTurn stays false until AfterDeal clears the flag.
            dealing = true;
            Layout(deal: true);
            RefreshHud();
            StartCoroutine(AfterDeal());
        }

        /// <summary>The line that says how a hand was finished and what the others lost.</summary>
        static string FinishText(OkeyHandResult result)
        {
            // Every case uses the same points and only the wording changes.
            int points = OkeyGame.FinishPoints(result);
            switch (result)
            {
                case OkeyHandResult.PairsOkey:
                    return "Çiftten okey atarak bitti: diğer oyunculardan "
                        + points + "'şer puan düştü.";
                case OkeyHandResult.OkeyDiscard:
                    return "Okey atarak bitti: diğer oyunculardan " + points
                        + "'şar puan düştü.";
                case OkeyHandResult.Pairs:
                    return "Çifte bitti: diğer oyunculardan " + points
                        + "'şar puan düştü.";
                default:
                    return "Diğer oyunculardan " + points + "'şer puan düştü.";
            }
        }

        IEnumerator AfterDeal()
        {
            yield return new WaitForSeconds(1.5f);
            dealing = false;
            // The toast names each seat in IndicatorShowers.
            if (game.IndicatorShowers.Count > 0)
            {
                var showName = new List<string>();
                foreach (int s in game.IndicatorShowers) showName.Add(names[s]);
                hud.ShowToast("Gösterge elinde: " + string.Join(", ", showName)
                    + " (diğerlerinden 1 puan düştü)");
            }
            // Starts the first turn of the hand.
            Advance();
        }

        /// <summary>After a move: either the hand is over, it is my turn, or a bot goes.</summary>
        void Advance()
        {
            RefreshHud();
            if (game.HandOver)
            {
                StartCoroutine(HandOverRoutine());
                return;
            }
            // My seat gets a bot turn only under AutoPlayHuman; otherwise nothing happens here and
            // the hand waits for my input.
            if (game.Current != 0 || AutoPlayHuman)
                StartCoroutine(BotTurn(game.Current));
        }

        bool botRunning;

        /// <summary>One bot's draw + discard (or finishing throw), shown move by move.</summary>
        IEnumerator BotTurn(int player)
        {
            // While this is set, Tick will not start a second autoplay turn for seat 0.
            botRunning = true;
            yield return new WaitForSeconds(0.12f);
            // A turn that is already in its discard phase skips the draw and goes straight to the
            // throw.
            if (game.Phase == OkeyTurnPhase.Draw)
            {
                bool fromDiscard = OkeyBot.ShouldTakeDiscard(game, player);
                int drawn = fromDiscard ? game.TakeDiscard() : game.DrawFromPile();
                if (drawn < 0)
                    drawn = game.TakeDiscard(); // pile empty, last throw still there
                Layout();
                RefreshHud();
                yield return new WaitForSeconds(0.22f);
            }
            // When the bot can finish, finishTile is set before game.Finish, so the next Layout
            // puts that tile on the finish spot.
            int discard = OkeyBot.ChooseDiscard(game, player, out bool finishes);
            if (finishes)
            {
                finishTile = discard;
                game.Finish(discard);
            }
            else
            {
                game.Discard(discard);
            }
            Layout();
            yield return new WaitForSeconds(0.12f);
            // Cleared before Advance, because Advance may start the next BotTurn straight away.
            botRunning = false;
            Advance();
        }

        /// <summary>
        /// Autoplay waits while a tile is being dragged, so it never starts in the middle of a
        /// drag.
        /// </summary>
        protected override void Tick()
        {
            // AutoPlayHuman: when the turn is on the human seat, run it through
            // the same BotTurn the bots use.
            if (AutoPlayHuman && !botRunning && !dealing && game != null
                && !game.HandOver && game.Current == 0 && dragged == null)
                StartCoroutine(BotTurn(0));
        }

        /// <summary>The hand's end: my rack is sorted if I won, a bot winner's
        /// groups are laid out where the middle pile stands, then the usual
        /// dialog with the scores.</summary>
        IEnumerator HandOverRoutine()
        {
            yield return new WaitForSeconds(0.8f);
            int winner = game.Winner;
            if (winner == 0)
            {
                if (OkeyGame.IsPairsResult(game.Result)) SortPairs();
                else SortRuns();
            }
            if (winner > 0)
            {
                // Lay the winner's groups out where the middle pile stands: pairs
                // by value, otherwise the best arrangement's melds then any loose tiles.
                reveal = new List<List<int>>();
                revealSeat = winner;
                if (OkeyGame.IsPairsResult(game.Result))
                {
                    // The pairs are built from a sorted copy of the hand, taking neighbours two at
                    // a time: six sorted tiles give groups (0,1), (2,3), (4,5). An odd last tile
                    // is left out because of the i + 1 < Count test.
                    var pairs = new List<int>(game.Hands[winner]);
                    pairs.Sort((a, b) => SortKey(a).CompareTo(SortKey(b)));
                    for (int i = 0; i + 1 < pairs.Count; i += 2)
                        reveal.Add(new List<int> { pairs[i], pairs[i + 1] });
                }
                else
                {
                    // Each meld of the arrangement becomes one group, and the loose tiles form one
                    // more group at the end.
                    var ar = OkeyHandSolver.BestArrangement(
                            game.Hands[winner], game.OkeyKind, true, false);
                    foreach (var group in ar.Melds)
                        reveal.Add(new List<int>(group.Tiles));
                    if (ar.Loose.Count > 0)
                        reveal.Add(new List<int>(ar.Loose));
                }
                // Layout now draws the reveal in place of the winner's rack; the pause gives it
                // time to be seen before the dialog opens.
                Layout();
                yield return new WaitForSeconds(1.4f);
            }
            string title, message;
            // A negative winner means nobody finished before the tiles ran out.
            if (winner < 0)
            {
                title = "Taşlar bitti";
                message = "Kimse bitemedi; bu elde puan değişmedi.";
            }
            else
            {
                title = winner == 0 ? "Tebrikler, bitirdin!" : names[winner] + " bitti";
                message = FinishText(game.Result);
            }
            message += "\n";
            // Scores below zero are shown as 0, and there are spaces after each seat except the
            // last.
            for (int i = 0; i < 4; i++)
                message += names[i] + ": " + Mathf.Max(0, game.Scores[i]) + (i < 3 ? "      " : "");
            if (game.MatchOver)
            {
                // The comparison is strict, so a tie goes to the lower seat: scores 5, 7, 7, 3
                // give seat 1.
                int best = 0;
                for (int i = 1; i < 4; i++)
                    if (game.Scores[i] > game.Scores[best]) best = i;
                message += "\nOyun bitti. Kazanan: " + names[best];
                var scores = new int[4];
                // The same clamped scores go to the dialog and to sharing.
                for (int i = 0; i < 4; i++) scores[i] = Mathf.Max(0, game.Scores[i]);
                ShowMatchEnd(title, message, scores, best);
            }
            else
            {
                // If the match is not over, the choice is a new hand or the menu.
                hud.ShowDialog(title, message, "YENİ EL", () => StartHand(), "MENÜ", () => GoMenu());
            }
            RefreshHud();
        }

        /// <summary>
        /// A negative tile means nothing was drawn, and the rack is then left as it was.
        /// </summary>
        int HumanDraw(bool fromDiscard)
        {
            int tile = fromDiscard ? game.TakeDiscard() : game.DrawFromPile();
            if (tile >= 0)
                PutInFirstEmptySlot(tile);
            return tile;
        }

        /// <summary>The turn's draw: a tile from the middle pile, or the tile just thrown.</summary>
        bool CanDrawWith(int tile, out bool fromDiscard)
        {
            fromDiscard = false;
            if (!MyTurn || game.Phase != OkeyTurnPhase.Draw) return false;
            // A tile at location 0 is drawn from the pile; any other tile counts only if it is the
            // available discard.
            if (location[tile] == 0) return true;
            fromDiscard = tile == game.AvailableDiscard();
            return fromDiscard;
        }

        protected override void HandleTap(int tile)
        {
            if (!CanDrawWith(tile, out bool fromDiscard)) return;
            HumanDraw(fromDiscard);
            Layout();
            RefreshHud();
        }

        /// <summary>
        /// Returns -1 when the draw is refused; unlike HandleTap it does not call Layout.
        /// </summary>
        protected override int DrawByDrag(int tile)
        {
            if (!CanDrawWith(tile, out bool fromDiscard)) return -1;
            int drawn = HumanDraw(fromDiscard);
            RefreshHud();
            return drawn;
        }

        void DiscardTile(int tile)
        {
            // The tile leaves its rack slot before the game records the discard.
            ClearSlot(tile);
            game.Discard(tile);
            Layout();
            Advance();
        }

        protected override void HandleDoubleTap(int tile)
        {
            if (!MyTurn) return;
            // Double-tapping before drawing only shows a toast.
            if (game.Phase != OkeyTurnPhase.Discard)
            {
                hud.ShowToast("Önce taş çek");
                return;
            }
            DiscardTile(tile);
        }

        /// <summary>Dropping a tile on the pile or the indicator is the finishing
        /// throw, if that tile finishes the hand.</summary>
        protected override bool HandleDropOnTable(int tile, Vector2 point)
        {
            if (!MyTurn || game.Phase != OkeyTurnPhase.Discard)
                return false;
            // The drop target around the pile is a little larger than the one around the
            // indicator.
            bool onPile = NearWorld(point, Okey3DLayout.PileCenter, 0.2f);
            bool onIndicator = NearWorld(point, Okey3DLayout.IndicatorSpot, 0.16f);
            if (!onPile && !onIndicator) return false;
            // A tile that would not finish the hand is refused with a toast, and the method
            // returns false.
            if (game.FinishKind(0, tile) == OkeyHandResult.None)
            {
                hud.ShowToast("Bu taşı atınca elin bitmiyor");
                return false;
            }
            ClearSlot(tile);
            finishTile = tile;
            game.Finish(tile);
            Layout();
            Advance();
            return true;
        }

        /// <summary>
        /// Uses the same checks as HandleDropOnTable, so a preview appears only for a drop that
        /// would really finish the hand, at the finish spot and at table scale.
        /// </summary>
        protected override bool DropPreview(int tile, Vector2 point, out Vector3 position, out float scale)
        {
            position = default;
            scale = Okey3DLayout.TableTileScale;
            if (!MyTurn || game.Phase != OkeyTurnPhase.Discard) return false;
            if (!NearWorld(point, Okey3DLayout.PileCenter, 0.2f)
                && !NearWorld(point, Okey3DLayout.IndicatorSpot, 0.16f)) return false;
            if (game.FinishKind(0, tile) == OkeyHandResult.None) return false;
            position = Okey3DLayout.FinishSpot;
            return true;
        }

        protected override void GetMarkerState(out bool discardHot, out bool takeHot)
        {
            discardHot = MyTurn && game.Phase == OkeyTurnPhase.Discard;
            // The take marker also needs an available discard, shown by a value of 0 or more.
            takeHot = MyTurn && game.Phase == OkeyTurnPhase.Draw && game.AvailableDiscard() >= 0;
        }

        protected override void Layout(bool deal = false)
        {
            int order = 0;
            // Each call advances order, so rack tiles come in one after another: the first at 0.25
            // s, the tenth at 0.25 + 9 × 0.009 = 0.331 s. Only the racks call it, with my rack
            // first and then seats 1 to 3.
            float Delay() => deal ? 0.25f + order++ * 0.009f : 0f;
            LayoutPile(game.DrawPile);
            Place(game.IndicatorTile, 1, Okey3DLayout.IndicatorSpot,
                Okey3DLayout.FaceUp, Okey3DLayout.TableTileScale);
            // The finishing tile is raised by one tile thickness at table scale.
            if (finishTile >= 0)
                Place(finishTile, 2, Okey3DLayout.FinishSpot
                        + new Vector3(0f, Okey3DLayout.TileT * Okey3DLayout.TableTileScale, 0f),
                    Okey3DLayout.FaceDown, Okey3DLayout.TableTileScale);
            LayoutMyRack(Delay);
            for (int seat = 1; seat < 4; seat++)
            {
                // The winning bot's rack is swapped for the reveal.
                if (seat == revealSeat && reveal != null)
                {
                    LayoutReveal();
                    continue;
                }
                LayoutBotRack(seat, game.Hands[seat], Delay);
            }
            for (int seat = 0; seat < 4; seat++)
                LayoutDiscards(seat, game.Discards[seat]);
        }

        /// <summary>The winner's groups in a row across the middle, left to right,
        /// a gap between groups, faces up.</summary>
        void LayoutReveal()
        {
            // The span is the width of all the tiles plus one gap between each pair of groups,
            // since starting at -gap cancels the last gap. With a pitch of 1.378 and a gap of
            // 0.620, two groups of three give a span of 8.888, so the tile centres run from -3.755
            // to 3.755.
            float pitch = Okey3DLayout.RackSlotPitch * Okey3DLayout.RevealTileScale;
            float gap = pitch * 0.45f;
            float span = -gap;
            foreach (var g in reveal) span += g.Count * pitch + gap;
            float x = -span * 0.5f + pitch * 0.5f;
            foreach (var g in reveal)
            {
                foreach (int t in g)
                {
                    Place(t, 3, Okey3DLayout.RevealCenter + new Vector3(x, 0f, 0f),
                        Okey3DLayout.FaceUp, Okey3DLayout.RevealTileScale);
                    x += pitch;
                }
                x += gap;
            }
        }

        /// <summary>
        /// The status line is picked in this order: dealing, hand over, another seat's turn, my
        /// draw, a possible finish, my throw.
        /// </summary>
        void RefreshHud()
        {
            for (int i = 0; i < 4; i++)
                hud.SetSeat(i, names[i], !game.HandOver && !dealing && game.Current == i);
            hud.SetPileCount(game.DrawPile.Count);
            var shown = new int[4];
            for (int i = 0; i < shown.Length; i++) shown[i] = Mathf.Max(0, game.Scores[i]);
            hud.SetScores(names, shown);
            if (dealing)
            {
                hud.SetStatus("Taşlar dağıtılıyor…");
                return;
            }
            if (game.HandOver)
            {
                hud.SetStatus("El bitti");
                return;
            }
            if (game.Current != 0)
            {
                hud.SetStatus(names[game.Current] + " oynuyor…");
                return;
            }
            if (game.Phase == OkeyTurnPhase.Draw)
            {
                // With an empty pile, the only draw left is the discard.
                hud.SetStatus(game.DrawPile.Count > 0
                    ? "Sıra sende: ortadan ya da solundan taş çek"
                    : "Sıra sende: solundaki taşı al");
                return;
            }
            if (CanFinish())
            {
                hud.SetStatus("Elin bitiyor! Fazla taşı ortaya bırak");
                return;
            }
            hud.SetStatus("Sıra sende: sağına bir taş at");
        }

        /// <summary>
        /// True as soon as any tile in my hand would finish it when thrown.
        /// </summary>
        bool CanFinish()
        {
            foreach (int t in game.Hands[0])
                if (game.FinishKind(0, t) != OkeyHandResult.None)
                    return true;
            return false;
        }
    }
}
