/*
 * Runs the client side of online Okey and 101 Okey. A coroutine polls the server through the
 * transport every 0.8 seconds. Each view it returns is folded into the shared table object, whose
 * standard or 101 game objects are then drawn and used to decide which input is allowed. Player
 * moves go through Send, which sets busy so that poll replies are dropped until the move's own
 * reply arrives; that reply is always applied in full. ApplyView is the single entry point for new
 * state: on a new hand it clears the reveal, re-deals with animation and starts AfterDeal,
 * otherwise it re-lays the tiles in place, and in both cases it then refreshes the HUD and checks
 * for dialogs. Local rule checks (opening thresholds, pair counts, penalties, finish kinds) only
 * choose which request to send or which hint to show, and the server's reply then replaces the
 * local state.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BradaRo.Okey
{
    /// <summary>
    /// Online Okey and 101 Okey on the shared 3D table. The table state comes from
    /// the game server through an <see cref="IOkeyOnlineTransport"/> (HTTP, or a
    /// loopback transport for testing). The controller polls the state, shows it
    /// and sends the player's moves:
    ///   - 101: open with melds worth at least 101 points or with 5 pairs, lay off
    ///     onto melds on the table, take back an okey from a meld.
    ///   - Okey and işlek tiles cost 101 when discarded; the taken tile must be used.
    ///   - Standard Okey: a finishing discard goes to the middle of the table.
    /// </summary>
    public sealed class OkeyOnlineController : OkeyTableBase
    {
        /// <summary>
        /// Created in StartMatch: a loopback transport when OkeyPlayContext.Loopback is non-zero,
        /// HTTP otherwise. Polling, moves and leaving all go through it.
        /// </summary>
        private IOkeyOnlineTransport transport;
        /// <summary>
        /// Latest view received from the server. It is null until the first successful poll, and
        /// HasGame stays false while it is null.
        /// </summary>
        private OkeyOnlineView view;
        /// <summary>
        /// Standard-variant game, refreshed from the table after each changed view. It is read only
        /// when Is101 is false.
        /// </summary>
        private OkeyGame std;
        /// <summary>
        /// 101 game, refreshed from the table after each changed view. It is read only when the
        /// variant is YuzBir.
        /// </summary>
        private Okey101Game yb;
        /// <summary>
        /// Set from the play context in Awake and overwritten by every applied view, so the variant
        /// the server reports takes over.
        /// </summary>
        private OkeyVariant variant;
        /// <summary>
        /// True while a move request is in flight. PollLoop skips polling and OnState drops results
        /// meanwhile, so a poll cannot overwrite the move's reply.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Set once by LeaveTable. It ends PollLoop, blocks Send and stops CheckDialogs from
        /// opening anything.
        /// </summary>
        private bool leaving;
        /// <summary>
        /// Keeps the cancelled-game dialog to a single showing, although every later view still
        /// reports the cancellation.
        /// </summary>
        private bool cancelShown;
        /// <summary>
        /// Counts consecutive failed polls. The status line changes only from the third failure in
        /// a row, and any good poll resets the count to zero.
        /// </summary>
        private int failures;
        /// <summary>
        /// True while the hand-over dialog is on screen, so a new hand arriving from the server
        /// knows to close it.
        /// </summary>
        private bool handDialogOpen;
        /// <summary>
        /// Winning arrangement revealed on the table after the last discard
        /// (standard games, another player's win). Shown until the next hand.
        /// </summary>
        private List<List<int>> reveal;
        /// <summary>
        /// Local seat whose finished hand is drawn as the reveal, or -1 when nothing is revealed.
        /// It is used together with reveal.
        /// </summary>
        private int revealSeat = -1;
        /// <summary>
        /// Turns server views into local game objects and names, and maps server seats to local
        /// seats through ToLocal. It lives as long as the controller.
        /// </summary>
        private readonly OkeyOnlineTable table = new OkeyOnlineTable();
        /// <summary>
        /// Version of the last applied view. The value -1 makes the next view count as changed,
        /// whatever version it carries.
        /// </summary>
        private int lastVersion = -1;
        /// <summary>
        /// Hand number whose hand-over routine was last started. It keeps the routine to one start
        /// per hand even though every poll repeats handOver.
        /// </summary>
        private int dialogHand = -1;
        /// <summary>
        /// Comma-joined voter seats that were last prompted for. The vote dialog comes back only
        /// when this list changes, for example from "1" to "1,2".
        /// </summary>
        private string promptedVotes = "";
        /// <summary>
        /// The 101-only action buttons are created in OnHudCreated. They stay null in standard
        /// games and for spectators, and RefreshInfo and RefreshHud check for that.
        /// </summary>
        private Button openButton;
        private Button pairsButton;
        private Button returnButton;
        private Button selectButton;
        /// <summary>
        /// Spectator mode. It is set from the play context in Awake and also switched on by any
        /// view flagged as spectator; nothing here switches it off.
        /// </summary>
        private bool watching;
        private MatchReactions reactions;
        /// <summary>
        /// Shared empty hand returned by MyHand for spectators, so nothing may ever be added to it.
        /// </summary>
        private static readonly List<int> NoTiles = new List<int>();

        // ---- Hooks ------------------------------------------------------

        protected override bool InputLocked => watching;
        /// <summary>
        /// Input stays locked for as long as the controller is in spectator mode.
        /// </summary>
        protected override bool ShouldRun => OkeyPlayContext.IsOnline;
        /// <summary>
        /// A real online match that is not random returns to the lobby; loopback and random matches
        /// return to game selection.
        /// </summary>
        protected override string ExitScene =>
            OkeyPlayContext.Loopback == 0 && !OkeyPlayContext.IsRandom
                ? "OkeyLobby" : "GameSelection";
        protected override OkeyVariant Variant => variant;
        protected override bool HasGame => view != null && (std != null || yb != null);
        /// <summary>
        /// Gives -1 when there is no game, the hand is over or the game was cancelled, so no seat
        /// is marked as playing.
        /// </summary>
        protected override int TurnSeat => !HasGame || HandOver || view.cancelled ? -1 : CurrentSeat;
        /// <summary>
        /// Local seat 0 is the player's own seat: the reaction anchor, MyTurn and the dialogs all
        /// treat seat 0 as the player.
        /// </summary>
        protected override List<int> MyHand => watching ? NoTiles : (Is101 ? yb.Hands[0] : std.Hands[0]);
        protected override int OkeyKindNow => view.okeyKind;
        /// <summary>
        /// Initial draw-pile size used by the base layout: 20 for 101 and 48 for standard Okey.
        /// </summary>
        protected override int PileInitialCount => Is101 ? 20 : 48;
        protected override bool AceHigh => !Is101;
        // Before opening, the 101 rack sorts by points.
        protected override bool SortByPoints => Is101 && yb != null && yb.Opened[0] == Okey101Open.None;
        protected override bool PileLabelOnLeft => Is101;
        private bool Is101 => variant == OkeyVariant.YuzBir;
        private bool HandOver => view != null && view.handOver;
        private int CurrentSeat => Is101 ? yb.Current : std.Current;
        private OkeyTurnPhase Phase => Is101 ? yb.Phase : std.Phase;
        /// <summary>
        /// The player may act only when not watching, a live hand waits on seat 0, no deal
        /// animation runs, no request is pending and no dialog covers the table. HandleTap, the
        /// openings, the drop handling and the markers all rely on this check.
        /// </summary>
        private bool MyTurn => !watching && HasGame && !HandOver && !view.cancelled
            && CurrentSeat == 0 && !dealing && !busy && !hud.DialogOpen;
        /// <summary>
        /// The discard phase comes after drawing. Melds, lay-offs, okey swaps, finishing and
        /// discards are all allowed only in this phase.
        /// </summary>
        private bool MyPlayPhase => MyTurn && Phase == OkeyTurnPhase.Discard;

        // ---- Lifecycle --------------------------------------------------

        protected override void Awake()
        {
            // Both values are set before base.Awake runs, so the overrides that read them already
            // return the context values during it.
            variant = OkeyPlayContext.OnlineVariant;
            watching = OkeyPlayContext.IsSpectator;
            base.Awake();
        }

        /// <summary>
        /// Builds the extra HUD. Server matches get voice chat and reactions, and the editor with
        /// loopback gets voice too. Spectators get a title and no sort buttons. 101 players get the
        /// open, pairs, give-back and select buttons. Standard players get nothing more, because
        /// they finish by dragging.
        /// </summary>
        protected override void OnHudCreated()
        {
            // Voice chat against other people (loopback counts for editor
            // testing).
            if (OkeyPlayContext.HasServerMatch
                || (Application.isEditor && OkeyPlayContext.Loopback != 0))
                GameVoicePanel.CreateUnder(hud.SafeArea);
            // Chat + emote bubbles live above the glass menu button.
            if (OkeyPlayContext.HasServerMatch)
                AttachReactions();

            // Spectators get no action buttons at all, which is why those fields are left null.
            if (watching)
            {
                hud.SetTitle((Is101 ? "101 OKEY" : "OKEY") + "  •  İZLEYİCİ");
                hud.HideSortButtons();
                return;
            }

            // Standard Okey needs no action buttons, because a finishing discard is dragged to the
            // middle of the table.
            if (!Is101)
            {
                return;
            }

            openButton = hud.AddActionButton("EL AÇ", () => OpenMelds(false));
            pairsButton = hud.AddActionButton("ÇİFT AÇ", OpenPairs);
            // Giving the taken discard back costs 101 points, so it always asks for confirmation
            // first. The button starts hidden, and RefreshHud shows it only while the taken tile
            // is still in the hand.
            returnButton = hud.AddActionButton("GERİ BIRAK", () =>
            {
                if (hud.DialogOpen)
                {
                    return;
                }

                hud.ShowDialog("101 ceza",
                    "Yerden aldığın taşı geri bırakırsan 101 ceza yazılır (federasyon kuralı).",
                    "GERİ BIRAK", () => Send("return"), "VAZGEÇ", null);
            });
            returnButton.gameObject.SetActive(false);

            // The select button toggles select mode. Its box is 1.5 times taller and its text is
            // fixed at 22 points so that the two-line captions set by RefreshInfo fit.
            selectButton = hud.AddActionButton("SEÇİLEN PERLERİ AÇ", ToggleSelectMode);
            var selectRect = (RectTransform)selectButton.transform;
            selectRect.sizeDelta = new Vector2(selectRect.sizeDelta.x, selectRect.sizeDelta.y * 1.5f);
            var selectText = selectButton.GetComponentInChildren<TMP_Text>();
            selectText.enableAutoSizing = false;
            selectText.fontSize = 22f;
        }

        /// <summary>
        /// Picks the transport and then starts polling. The loopback transport gets the variant and
        /// the spectator flag; the HTTP one gets the match id, the stored player id and the
        /// spectator flag.
        /// </summary>
        protected override void StartMatch()
        {
            if (OkeyPlayContext.Loopback != 0)
            {
                transport = new OkeyLoopbackTransport(variant, 2, watching);
            }
            else
            {
                transport = new OkeyHttpTransport(OkeyPlayContext.MatchId,
                    PlayerPrefs.GetString("PlayerId", ""), watching);
            }

            hud.SetStatus("Masaya bağlanılıyor…");
            StartCoroutine(PollLoop());
        }

        /// <summary>
        /// Runs until leaving is set. No poll starts while a move is in flight, and the 0.8 s wait
        /// uses real time, so it ignores Time.timeScale.
        /// </summary>
        private IEnumerator PollLoop()
        {
            while (!leaving)
            {
                if (!busy)
                {
                    yield return transport.GetState(OnState);
                }
                yield return new WaitForSecondsRealtime(0.8f);
            }
        }

        private void OnState(OkeyOnlineView state)
        {
            // A poll reply that lands after leaving, or while a move is in flight, is dropped; the
            // move's own reply arrives and is applied in full instead.
            if (leaving || busy)
            {
                return;
            }

            if (state == null)
            {
                failures++;
                // One or two failed polls pass silently. From the third in a row the status
                // reports the failure, or, for a spectator still without a view, says that the
                // table is awaited.
                if (failures >= 3)
                {
                    hud.SetStatus(watching && view == null
                        ? "Masa bekleniyor…" : "Sunucuya ulaşılamıyor, yeniden deneniyor…");
                }
                return;
            }

            failures = 0;
            ApplyView(state);
        }

        /// <summary>
        /// Sends one move and applies the server's reply. It does nothing while another move is
        /// pending, after leaving, before StartMatch or for spectators. busy is set before the
        /// request starts and cleared in the callback, so at most one move is in flight at a time.
        /// </summary>
        private void Send(string action, int tile = -1, string groups = "", int meldIndex = -1)
        {
            if (busy || leaving || transport == null || watching)
            {
                return;
            }

            busy = true;
            // The response is always applied in full, whatever its version.
            StartCoroutine(transport.Send(action, tile, groups, meldIndex, state =>
            {
                busy = false;
                // Resetting lastVersion makes ApplyView treat the reply as changed even when its
                // version matches, so changes made locally before sending, as in DoDiscard, are
                // replaced by the server's state.
                lastVersion = -1;
                if (state == null)
                {
                    hud.ShowToast("Sunucuya ulaşılamadı; hamle gönderilemedi");
                    return;
                }

                // A reply with an error is still passed to ApplyView after the toast, which undoes
                // any local change made before sending.
                if (!string.IsNullOrEmpty(state.error))
                {
                    hud.ShowToast(ErrorText(state.error));
                }

                ApplyView(state);
            }));
        }

        /// <summary>
        /// Maps server error codes to Turkish messages. Any code not listed, including null, gets
        /// the generic cannot-play message.
        /// </summary>
        private static string ErrorText(string code)
        {
            switch (code)
            {
                case "NotYourTurn":
                    return "Sıra sende değil";
                case "CannotFinish":
                    return "Bu taşı atınca elin bitmiyor";
                case "InvalidMeld":
                    return "Açmak istediğin perlerden biri geçerli değil";
                case "NotEnoughPoints":
                    return "Açmak için perlerin toplamı en az 101 olmalı";
                case "NotEnoughPairs":
                    return "Çift açmak için en az 5 çift gerekli";
                case "MustKeepOneTile":
                    return "Atacak bir taş kalmalı: bir taşı elinde tut";
                case "WrongOpenType":
                    return "Elini açtığın türde (per ya da çift) devam etmelisin";
                case "NotOpened":
                    return "Bunun için önce elini açmalısın";
                case "DoesNotFit":
                    return "Bu taş o pere işlenmiyor";
                case "NoPairOpener":
                    return "Masada çift açan yok: çift işlenemez";
                case "LayOffLimit":
                    return "Çift açan bir turda en fazla 2 taş işleyebilir";
                case "MustUseTakenTile":
                    return "Yerden aldığın taşı açmalısın (ya da 101 cezayla GERİ BIRAK)";
                case "Cancelled":
                    return "Oyun kapatıldı";
                default:
                    return "Bu hamle şu an yapılamıyor";
            }
        }

        // ---- View application -------------------------------------------

        private void ApplyView(OkeyOnlineView state)
        {
            // A view counts as changed when it is the first one or its version differs. An
            // unchanged poll still replaces view and refreshes the HUD and dialogs, but it skips
            // the table rebuild and the layout.
            bool changed = view == null || state.version != lastVersion;
            view = state;
            // The server can turn a player into a spectator; once that happens, the flag stays on.
            if (state.spectator)
                watching = true;
            variant = (OkeyVariant)state.variant;

            if (!changed)
            {
                RefreshHud();
                CheckDialogs();
                return;
            }

            lastVersion = state.version;

            // Apply returns true when this view starts a new hand. It may call SwapVisuals to make
            // two tile visuals trade places while the new state is applied.
            bool newHand = table.Apply(state, SwapVisuals);
            std = table.Standard;
            yb = table.YuzBir;
            // Seat names are copied for each local seat after every changed view.
            for (int i = 0; i < 4; i++)
            {
                names[i] = table.NameOf(i);
            }

            if (newHand)
            {
                // A new hand stops any pending hand-over routine by name, which works because
                // CheckDialogs started it by name. It also clears the reveal and any drag, and
                // closes the previous hand's dialog.
                StopCoroutine("HandOverRoutine");
                reveal = null;
                revealSeat = -1;
                dragged = null;
                if (handDialogOpen)
                {
                    hud.HideDialog();
                }
                handDialogOpen = false;

                // Tiles are gathered and the dealt hand arranged before Layout(true) staggers the
                // deal. dealing blocks turns and dialogs until AfterDeal clears it.
                GatherTiles();
                ArrangeDealtHand();
                dealing = true;
                Layout(true);
                StartCoroutine(AfterDeal(state.handNumber));
            }
            else
            {
                // Within the same hand, tiles move straight to their new places without deal
                // delays.
                Layout(false);
            }

            RefreshHud();
            CheckDialogs();
        }

        /// <summary>
        /// The table asks two tile visuals to trade places: exchange their
        /// positions, rotations and scales.
        /// </summary>
        private void SwapVisuals(int a, int b)
        {
            // Tile a's position, rotation and scale are saved before a is snapped to b, because
            // that snap overwrites them. Only the x component of each scale is passed on.
            var ta = tiles[a].transform;
            var tb = tiles[b].transform;
            Vector3 positionA = ta.position;
            Quaternion rotationA = ta.rotation;
            float scaleA = ta.localScale.x;
            tiles[a].Snap(tb.position, tb.rotation, tb.localScale.x);
            tiles[b].Snap(positionA, rotationA, scaleA);
        }

        /// <summary>
        /// Waits out the deal animation, 1.9 s for 101 and 1.5 s otherwise, then re-enables input.
        /// The indicator toast shows only if the same standard hand is still current, so a quick
        /// next hand gets no stale names.
        /// </summary>
        private IEnumerator AfterDeal(int handNumber)
        {
            yield return new WaitForSeconds(Is101 ? 1.9f : 1.5f);
            dealing = false;
            if (view != null && view.handNumber == handNumber && !Is101
                && std.IndicatorShowers.Count > 0)
            {
                var showerNames = new List<string>();
                foreach (int shower in std.IndicatorShowers)
                {
                    // IndicatorShowers is indexed straight into names, so it holds local seat
                    // numbers.
                    showerNames.Add(names[shower]);
                }

                hud.ShowToast("Gösterge elinde: " + string.Join(", ", showerNames)
                    + " (diğerlerinden 1 puan düştü)");
            }

            // Re-lays the tiles without delays, then lets the HUD and dialogs catch up on anything
            // held back while dealing.
            Layout(false);
            RefreshHud();
            CheckDialogs();
        }

        /// <summary>
        /// Chooses the dialog the current view calls for, in this order: cancelled game, hand over,
        /// end-of-game votes, then a bot question about a departed player. Nothing runs during the
        /// deal or after leaving. Because it runs after every view, each branch guards against
        /// showing the same dialog again.
        /// </summary>
        private void CheckDialogs()
        {
            if (view == null || dealing || leaving)
            {
                return;
            }

            if (view.cancelled)
            {
                if (!cancelShown)
                {
                    cancelShown = true;
                    hud.ShowDialog("Oyun kapatıldı",
                        "Oyun, oyuncuların oylamasıyla ya da masadan ayrılanlar olduğu için bitirildi.",
                        "MASALARA DÖN", LeaveTable);
                }
                return;
            }

            // dialogHand lets the routine start only once per hand. It is started by name so that
            // ApplyView can stop it by name when a new hand arrives.
            if (view.handOver && dialogHand != view.handNumber)
            {
                dialogHand = view.handNumber;
                StartCoroutine("HandOverRoutine");
                return;
            }

            // Spectators only watch: no vote dialogs.
            if (watching)
            {
                return;
            }

            // A vote prompt needs votes, a voter list without the local server seat (view.seat), a
            // list not prompted before and no open dialog. For example, votes [2] prompt once and
            // [2,3] prompt again. When the list empties, the memory resets, so a later identical
            // list prompts anew.
            int[] votes = view.endVotes ?? new int[0];
            string votesKey = string.Join(",", votes);
            if (votes.Length > 0 && System.Array.IndexOf(votes, view.seat) < 0
                && votesKey != promptedVotes && !hud.DialogOpen)
            {
                promptedVotes = votesKey;
                var voterNames = new List<string>();
                foreach (int seat in votes)
                {
                    // Voter entries are server seats, so each one is mapped to a local seat before
                    // its name is looked up.
                    voterNames.Add(names[table.ToLocal(seat)]);
                }

                hud.ShowDialog("Oyunu bitirme önerisi",
                    string.Join(", ", voterNames) + " oyunu bitirmek istiyor ("
                    + votes.Length + "/3 oy).\nÜç oy olunca oyun biter.",
                    "KABUL ET", () => Send("endvote"),
                    "REDDET", () => Send("rejectvote"));
            }
            else if (votes.Length == 0)
            {
                promptedVotes = "";
            }

            // Only the first listed seat is asked about. With no memory kept, the question returns
            // on later views while the server still lists that seat and no dialog is open.
            int[] botAsk = view.botAsk ?? new int[0];
            if (botAsk.Length > 0 && !hud.DialogOpen)
            {
                int seat = botAsk[0];
                string name = names[table.ToLocal(seat)];
                hud.ShowDialog("Oyuncu ayrıldı",
                    name + " ayrıldı.\nO dönene kadar yerine bot oynasın mı?",
                    "BOT OYNASIN", () => Send("botyes", seat),
                    "BEKLEYELİM", () => Send("botno", seat));
            }
        }

        /// <summary>
        /// Adds a plus sign only to positive values: 5 gives "+5", 0 gives "0" and -101 gives
        /// "-101".
        /// </summary>
        private static string Signed(int value)
        {
            return (value > 0 ? "+" : "") + value;
        }

        /// <summary>
        /// "El bitti" dialog: a 101 hand shows per-seat hand points and totals;
        /// standard shows scores and, for another winner, first reveals the
        /// winning arrangement on the table.
        /// </summary>
        private IEnumerator HandOverRoutine()
        {
            // The hand number is captured so that, after the 0.8 s pause, a newer hand or a
            // cleared handOver stops the dialog from showing.
            int handNumber = view.handNumber;
            yield return new WaitForSeconds(0.8f);
            if (view == null || view.handNumber != handNumber || !view.handOver)
            {
                yield break;
            }

            string heading;
            string body;
            if (Is101)
            {
                // A 101 hand ends in one of three ways: it was voided, the tiles ran out (Winner
                // below 0), or a winner finished and the reasons for the score multiplier are
                // listed.
                int winner = yb.Winner;
                if (yb.HandVoided)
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
                    // Winner is a local seat, so seat 0 is the player unless the controller is
                    // watching.
                    heading = winner == 0 && !watching ? "Tebrikler, bitirdin!" : names[winner] + " bitti";
                    var parts = new List<string>();
                    if (yb.FinishedWithOkey)
                    {
                        parts.Add("okey atarak");
                    }
                    if (yb.Opened[winner] == Okey101Open.Pairs)
                    {
                        parts.Add("çiftten");
                    }
                    if (yb.OpenedThisTurn)
                    {
                        parts.Add("elden");
                    }
                    // The finish reasons (discarding the okey, finishing from pairs, opening and
                    // finishing in one turn) are listed with yb.Multiplier. When there are none,
                    // the plain scoring line is shown instead.
                    body = parts.Count > 0
                        ? "Bitiş: " + string.Join(", ", parts) + " (puanlar " + yb.Multiplier + " kat)"
                        : "Bitiren -101 alır; diğerlerine elde kalan taşlar yazılır.";
                }

                // The score table puts two seats on each line: a newline after seat 1, a wide
                // space after seats 0 and 2, and nothing after seat 3.
                body = "El " + yb.HandNumber + "/" + yb.HandCount + "  •  " + body + "\n";
                for (int seat = 0; seat < 4; seat++)
                {
                    body += names[seat] + ": " + Signed(yb.HandScores[seat])
                        + "  (toplam " + yb.Totals[seat] + ")";
                    body += seat == 1 ? "\n" : (seat < 3 ? "        " : "");
                }
            }
            else
            {
                // In standard games, the player's own win re-sorts the rack, and another player's
                // win is first revealed on the table.
                int winner = std.Winner;
                if (winner == 0 && !watching)
                {
                    // The player's own finishing hand is sorted the way it
                    // scored, just before the dialog.
                    if (OkeyGame.IsPairsResult(std.Result))
                    {
                        SortPairs();
                    }
                    else
                    {
                        SortRuns();
                    }
                }
                else if (winner >= 0)
                {
                    // A pairs win is revealed two tiles at a time; any other win uses the solver's
                    // best arrangement, with any loose tiles as the last group. Layout then draws
                    // the reveal, and the dialog waits 1.2 s so the reveal is seen first.
                    reveal = new List<List<int>>();
                    revealSeat = winner;
                    if (OkeyGame.IsPairsResult(std.Result))
                    {
                        List<int> pairHand = new List<int>(std.Hands[winner]);
                        // After sorting by SortKey, consecutive tiles are grouped two by two; with
                        // an odd count, the last tile is not added.
                        pairHand.Sort((a, b) => SortKey(a).CompareTo(SortKey(b)));
                        for (int i = 0; i + 1 < pairHand.Count; i += 2)
                        {
                            reveal.Add(new List<int> { pairHand[i], pairHand[i + 1] });
                        }
                    }
                    else
                    {
                        OkeyArrangement arrangement = OkeyHandSolver.BestArrangement(
                            std.Hands[winner], std.OkeyKind, aceHigh: true, byPoints: false);
                        foreach (var meld in arrangement.Melds)
                        {
                            reveal.Add(new List<int>(meld.Tiles));
                        }
                        if (arrangement.Loose.Count > 0)
                        {
                            reveal.Add(new List<int>(arrangement.Loose));
                        }
                    }
                    Layout(false);
                    yield return new WaitForSeconds(1.2f);
                    // A new hand arriving during the pause ends the routine, because ApplyView has
                    // already cleared the reveal.
                    if (view == null || view.handNumber != handNumber)
                    {
                        yield break;
                    }
                }

                if (winner < 0)
                {
                    heading = "Taşlar bitti";
                    body = "Kimse bitemedi; bu elde puan değişmedi.";
                }
                else
                {
                    heading = winner == 0 && !watching ? "Tebrikler, bitirdin!" : names[winner] + " bitti";
                    // FinishPoints gives the points taken from each other player for this result.
                    // The message is chosen by result kind.
                    int bonus = OkeyGame.FinishPoints(std.Result);
                    body = std.Result == OkeyHandResult.PairsOkey
                        ? "Çiftten okey atarak bitti: diğer oyunculardan " + bonus + "'şer puan düştü."
                        : (std.Result == OkeyHandResult.OkeyDiscard
                            ? "Okey atarak bitti: diğer oyunculardan " + bonus + "'şar puan düştü."
                            : (std.Result == OkeyHandResult.Pairs
                                ? "Çifte bitti: diğer oyunculardan " + bonus + "'şar puan düştü."
                                : "Diğer oyunculardan " + bonus + "'şer puan düştü."));
                }

                body += "\n";
                for (int seat = 0; seat < 4; seat++)
                {
                    // Standard scores are shown clamped at 0, in this dialog, in the final scores
                    // and in the HUD.
                    body += names[seat] + ": " + Mathf.Max(0, std.Scores[seat])
                        + (seat < 3 ? "      " : "");
                }
            }

            // The match end replaces the hand heading. matchWinner is a server seat and is mapped
            // to a local one; final scores are the 101 totals or the clamped standard scores.
            if (view.matchOver)
            {
                int match = table.ToLocal(view.matchWinner);
                heading = "Oyun bitti: " + (match == 0 && !watching ? "kazandın!" : names[match] + " kazandı");
                int[] finalScores = new int[4];
                for (int seat = 0; seat < 4; seat++)
                {
                    finalScores[seat] = Is101 ? yb.Totals[seat] : Mathf.Max(0, std.Scores[seat]);
                }

                ShowMatchEnd(heading, body, finalScores, match,
                    Is101 ? yb.HandCount + " el" : "");
            }
            else if (watching)
            {
                // Spectators may close the dialog and keep watching, or stop watching and leave.
                handDialogOpen = true;
                hud.ShowDialog(heading, body, "TAMAM", () => handDialogOpen = false,
                    "İZLEMEYİ BIRAK", LeaveTable);
            }
            else
            {
                // The next request carries the hand number in Send's tile argument; handDialogOpen
                // is cleared first so a new hand does not try to close this dialog.
                handDialogOpen = true;
                hud.ShowDialog(heading, body, "YENİ EL",
                    () =>
                    {
                        handDialogOpen = false;
                        Send("next", handNumber);
                    },
                    "MASADAN ÇIK", LeaveTable);
            }

            RefreshHud();
        }

        // ---- Shared plumbing --------------------------------------------

        protected override void AskLeave()
        {
            // Spectators are only offered to stop watching. Players may propose ending the game,
            // or take back their vote (both captions send endvote), continue, or leave the table.
            if (watching)
            {
                if (!hud.DialogOpen)
                {
                    hud.ShowDialog("Maçı izliyorsun", "İzlemeyi bırakıp masalara dönmek istiyor musun?",
                        "İZLEMEYİ BIRAK", LeaveTable, "DEVAM ET", null);
                }
                return;
            }

            if (hud.DialogOpen || view == null)
            {
                return;
            }

            // The caption depends on whether this player's server seat is already among the
            // voters.
            bool voted = view.endVotes != null && System.Array.IndexOf(view.endVotes, view.seat) >= 0;
            hud.ShowDialog("Oyun",
                "Oyunu bitirmeyi önerebilirsin (üç oyuncu kabul ederse oyun biter) ya da masadan çıkabilirsin.",
                voted ? "ÖNERİMİ GERİ AL" : "BİTİRMEYİ ÖNER", () => Send("endvote"),
                "DEVAM ET", null,
                "MASADAN ÇIK", LeaveTable);
        }

        /// <summary>Chat + emote reactions: one button above the glass menu button.</summary>
        private void AttachReactions()
        {
            // Created only once. The button sits top right, lower for players than for spectators,
            // and takes the look of the menu button when that button is found. Spectators cannot
            // send.
            if (reactions != null || hud == null)
                return;
            reactions = MatchReactions.Create(hud.SafeArea, OkeyPlayContext.MatchId,
                PlayerPrefs.GetString("PlayerId", ""));
            var rect = reactions.ButtonRect;
            rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-24f, watching ? -20f : -112f);
            rect.sizeDelta = new Vector2(230f, 84f);
            var menu = hud.SafeArea.Find("Menu Button");
            if (menu != null)
                reactions.StyleButtonLike(menu.gameObject);
            reactions.SetCanSend(!watching);
            // Maps a reaction's server seat to the matching local seat plate. A seat of 4 or more,
            // or a missing view, gives no anchor.
            reactions.SeatAnchor = (seat, senderId) =>
            {
                if (seat < 0)
                    // Events without a seat anchor only to the local player's
                    // own plate.
                    return string.Equals(senderId,
                        PlayerPrefs.GetString("PlayerId", ""),
                        System.StringComparison.OrdinalIgnoreCase) && !watching
                        ? hud.SeatPlate(0) : null;
                if (table == null || view == null || seat >= 4)
                    return null;
                return hud.SeatPlate(table.ToLocal(seat));
            };
        }

        /// <summary>
        /// After sharing, the same dialog is shown again, so the player can still return to the
        /// tables or share once more.
        /// </summary>
        private void ShowMatchEnd(string heading, string body, int[] scores, int winner, string detail)
        {
            hud.ShowDialog(heading, body, "MASALARA DÖN", LeaveTable,
                "SONUCU PAYLAŞ",
                () =>
                {
                    ShareResult(Is101 ? AppGameType.Okey101 : AppGameType.Okey,
                        scores, Is101, winner, detail);
                    ShowMatchEnd(heading, body, scores, winner, detail);
                });
        }

        /// <summary>
        /// Runs only once. Setting leaving first stops polling, sending and dialogs; the menu loads
        /// and the play context is cleared only when the transport's leave has finished.
        /// </summary>
        private void LeaveTable()
        {
            if (leaving)
            {
                return;
            }

            leaving = true;
            StartCoroutine(transport.Leave(() =>
            {
                GoMenu();
                OkeyPlayContext.Clear();
            }));
        }

        /// <summary>
        /// Tile that may be taken from the discards, or a negative value when none can be taken;
        /// HandleTap and the take marker depend on it.
        /// </summary>
        private int AvailableDiscard()
        {
            return Is101 ? yb.AvailableDiscard() : std.AvailableDiscard();
        }

        // ---- Play input --------------------------------------------------

        protected override void HandleTap(int tile)
        {
            // In the draw phase, a tap on a pile tile (location 0) draws and a tap on the takeable
            // discard takes it; any other tap does nothing. The tile moves only when the server's
            // reply is applied.
            if (!MyTurn || Phase != OkeyTurnPhase.Draw)
            {
                return;
            }

            if (location[tile] == 0)
            {
                Send("draw");
            }
            else if (tile == AvailableDiscard())
            {
                Send("take");
            }
        }

        /// <summary>
        /// Dragging a pile or discard tile works like a tap, and the method always returns -1.
        /// </summary>
        protected override int DrawByDrag(int tile)
        {
            HandleTap(tile);
            return -1;
        }

        /// <summary>
        /// Double tap discards on the player's turn; in the draw phase it only reminds the player
        /// to draw first.
        /// </summary>
        protected override void HandleDoubleTap(int tile)
        {
            if (!HasGame || HandOver || CurrentSeat != 0 || busy)
            {
                return;
            }

            if (Phase != OkeyTurnPhase.Discard)
            {
                hud.ShowToast("Önce taş çek");
                return;
            }

            TryDiscard(tile);
        }

        protected override float TableDragScale => Is101 ? 1f : Okey3DLayout.TableTileScale;

        /// <summary>
        /// Every path returns false. Any move the drop causes goes through Send, and the tiles show
        /// it only once the server replies.
        /// </summary>
        protected override bool HandleDropOnTable(int tile, Vector2 point)
        {
            if (!MyPlayPhase)
            {
                return false;
            }

            // Standard rules: only a finishing discard goes to the middle of
            // the table (pile or indicator).
            if (!Is101)
            {
                // A standard drop within 0.2 of the pile or 0.16 of the indicator sends finish
                // only when FinishKind says this discard ends the hand; drops anywhere else are
                // ignored.
                if (NearWorld(point, Okey3DLayout.PileCenter, 0.2f)
                    || NearWorld(point, Okey3DLayout.IndicatorSpot, 0.16f))
                {
                    OkeyHandResult finish = std.FinishKind(0, tile);
                    if (finish == OkeyHandResult.None)
                    {
                        hud.ShowToast("Bu taşı atınca elin bitmiyor");
                        return false;
                    }

                    Send("finish", tile);
                }

                return false;
            }

            // A drop on a meld whose okey this tile could replace becomes an okey swap, which
            // needs the hand already opened; otherwise the drop is tried as a lay-off.
            int meldIndex = OkeyMeldUnder(point, yb.Melds, yb.OkeyKind);
            if (meldIndex >= 0)
            {
                List<int> takenTiles;
                if (yb.OkeySwapTiles(0, tile, meldIndex, out takenTiles) != null)
                {
                    if (yb.Opened[0] == Okey101Open.None)
                    {
                        hud.ShowToast("Okeyi almak için önce elini açmalısın");
                    }
                    else
                    {
                        Send("takeokey", tile, "", meldIndex);
                    }

                    return false;
                }
            }

            // Lay off onto the nearest meld that takes the tile, measured from
            // the drop point to the meld's tiles.
            int nearest = -1;
            // Each meld's distance is that of its tile closest to the drop. anyDistance tracks the
            // closest meld of all, and nearest the closest meld that accepts the tile.
            float nearestDistance = float.MaxValue;
            float anyDistance = float.MaxValue;
            for (int i = 0; i < yb.Melds.Count; i++)
            {
                OkeyTableMeld candidate = yb.Melds[i];
                float best = float.MaxValue;
                foreach (int meldTile in candidate.Tiles)
                {
                    best = Mathf.Min(best, ScreenDistance(point, tiles[meldTile].transform.position));
                }

                anyDistance = Mathf.Min(anyDistance, best);
                if (best < nearestDistance && OkeyMeldRules.CanLayOff(candidate, tile, yb.OkeyKind, out _))
                {
                    nearestDistance = best;
                    nearest = i;
                }
            }

            // Only drops on or next to the melds count; drops elsewhere on the
            // table are ignored.
            if (anyDistance > 0.16f)
            {
                return false;
            }

            if (yb.Opened[0] == Okey101Open.None)
            {
                hud.ShowToast("Taş işlemek için önce elini açmalısın");
            }
            else if (nearest < 0 || nearestDistance > 0.3f)
            {
                // A fitting meld must lie within 0.3 of the drop, wider than the 0.16 that makes
                // the drop count at all. For example, a drop 0.1 from a meld that does not fit and
                // 0.35 from one that does is refused.
                hud.ShowToast("Bu taş yakındaki perlere işlenmiyor");
            }
            else
            {
                Send("layoff", tile, "", nearest);
            }

            return false;
        }

        /// <summary>
        /// 101 checks come before discarding. A tile taken from the discards that is still in the
        /// hand must be used first. Discarding an okey (kind 1) or a tile that fits a table meld
        /// (any other non-zero kind) asks the player to confirm the 101 penalty.
        /// </summary>
        private void TryDiscard(int tile)
        {
            if (Is101)
            {
                if (yb.TakenDiscard >= 0 && yb.Hands[0].Contains(yb.TakenDiscard))
                {
                    hud.ShowToast("Yerden aldığın taşı açmalısın (ya da 101 cezayla GERİ BIRAK)");
                    Layout(false);
                    return;
                }

                int penaltyKind = yb.DiscardPenaltyKind(0, tile);
                if (penaltyKind != 0)
                {
                    Layout(false);
                    hud.ShowDialog("101 ceza",
                        penaltyKind == 1
                            ? "Okey atıyorsun. Atarsan 101 ceza yazılır."
                            : "Bu taş masadaki bir pere işleniyor (işlek taş). Atarsan 101 ceza yazılır.",
                        "YİNE DE AT", () => DoDiscard(tile), "VAZGEÇ", null);
                    return;
                }
            }

            DoDiscard(tile);
        }

        /// <summary>
        /// busy is checked again because a confirmation dialog can be answered while a request is
        /// pending. The discard is applied and laid out locally at once, then sent, and the
        /// server's reply replaces this local change.
        /// </summary>
        private void DoDiscard(int tile)
        {
            if (busy)
            {
                Layout(false);
                return;
            }

            if (Is101)
            {
                yb.Discard(tile);
            }
            else
            {
                std.Discard(tile);
            }
            Layout(false);
            Send("discard", tile);
        }

        // ---- Opening / pairs ---------------------------------------------

        private List<List<int>> ValidRackGroups(out int points)
        {
            // Keeps each rack group that TryMakeMeld accepts and sums its points; invalid groups
            // are skipped. For example, groups worth 40 and 65 plus one broken group give 105.
            points = 0;
            var valid = new List<List<int>>();
            foreach (var group in RackGroups())
            {
                OkeyTableMeld meld = OkeyMeldRules.TryMakeMeld(group, yb.OkeyKind);
                if (meld != null)
                {
                    valid.Add(group);
                    points += meld.Points;
                }
            }

            return valid;
        }

        /// <summary>
        /// The pairs the player could open with: the pairs found in the hand,
        /// before opening topped up to 5 with leftover ordinary tiles matched to
        /// spare wilds, after opening completed by wild pairs when none remain.
        /// Never more pairs than leave one tile to discard.
        /// </summary>
        private List<List<int>> PairGroups()
        {
            List<int> hand = yb.Hands[0];
            int okey = yb.OkeyKind;
            List<List<int>> pairs = Okey101Bot.FindPairs(hand, okey);
            // Only before opening is the list topped up toward 5. For example, 3 found pairs, 2
            // spare wilds and enough ordinary leftovers give 5 pairs.
            if (yb.Opened[0] == Okey101Open.None && pairs.Count < Okey101Game.MinOpenPairs)
            {
                // Short of 5 pairs: pair the leftover ordinary tiles (highest
                // first) with the spare wilds.
                var counted = new HashSet<int>();
                foreach (List<int> group in pairs)
                {
                    counted.UnionWith(group);
                }

                var extraOrdinary = new List<int>();
                var extraWild = new List<int>();
                foreach (int tile in hand)
                {
                    if (counted.Contains(tile))
                    {
                        continue;
                    }

                    if (OkeyTiles.IsWild(tile, okey))
                    {
                        extraWild.Add(tile);
                    }
                    else
                    {
                        extraOrdinary.Add(tile);
                    }
                }

                // Sorted highest value first, so the wilds are matched with the tiles worth most.
                extraOrdinary.Sort((a, b) => OkeyMeldRules.TileValue(b, okey).CompareTo(OkeyMeldRules.TileValue(a, okey)));
                if (extraOrdinary.Remove(yb.TakenDiscard))
                {
                    // Pair the tile taken from the table first: the server
                    // requires it to be used when opening.
                    extraOrdinary.Insert(0, yb.TakenDiscard);
                }

                // Stops at the smaller of the spare wilds and the leftover ordinary tiles, or once
                // 5 pairs are reached.
                for (int n = 0;
                    n < extraWild.Count && n < extraOrdinary.Count && pairs.Count < Okey101Game.MinOpenPairs;
                    n++)
                {
                    pairs.Add(new List<int> { extraOrdinary[n], extraWild[n] });
                }
            }

            // After opening, wild pairs are offered only when the hand yields no pair at all.
            if (yb.Opened[0] != Okey101Open.None && pairs.Count == 0)
            {
                pairs.AddRange(WildPairsAfterOpening(hand, okey));
            }

            // Keep at least one tile in the hand to discard.
            while (pairs.Count > 0 && pairs.Count * 2 > hand.Count - 1)
            {
                pairs.RemoveAt(pairs.Count - 1);
            }

            return pairs;
        }

        /// <summary>
        /// After opening: the two-tile rack groups that form a pair with a wild,
        /// otherwise the best ordinary tile (the taken tile first) with a wild.
        /// </summary>
        private List<List<int>> WildPairsAfterOpening(List<int> hand, int okey)
        {
            // A rack group counts only if it has two tiles, contains a wild, shares no tile with a
            // pair already taken, and TryMakePair accepts it.
            var pairs = new List<List<int>>();
            var used = new HashSet<int>();
            foreach (List<int> group in RackGroups())
            {
                if (group.Count != 2)
                {
                    continue;
                }

                bool hasWild = OkeyTiles.IsWild(group[0], okey) || OkeyTiles.IsWild(group[1], okey);
                if (used.Overlaps(group) || !hasWild)
                {
                    continue;
                }

                if (OkeyMeldRules.TryMakePair(group, okey) != null)
                {
                    pairs.Add(new List<int>(group));
                    used.UnionWith(group);
                }
            }

            if (pairs.Count > 0)
            {
                return pairs;
            }

            // No pair in the rack groups: the highest ordinary tile of the hand
            // with the first wild.
            int wild = -1;
            int ordinary = -1;
            int taken = yb.TakenDiscard;
            foreach (int tile in hand)
            {
                if (OkeyTiles.IsWild(tile, okey))
                {
                    if (wild < 0)
                    {
                        wild = tile;
                    }
                }
                else if (ordinary < 0 || OkeyMeldRules.TileValue(tile, okey) > OkeyMeldRules.TileValue(ordinary, okey))
                {
                    ordinary = tile;
                }
            }

            if (taken >= 0 && hand.Contains(taken) && !OkeyTiles.IsWild(taken, okey))
            {
                ordinary = taken;
            }

            if (wild >= 0 && ordinary >= 0)
            {
                pairs.Add(new List<int> { ordinary, wild });
            }

            return pairs;
        }

        /// <summary>Whether an opening (melds or pairs) may be sent now.</summary>
        private bool CanOpenNow(string what, bool fromPush = false)
        {
            // Refuses while a tile is dragged (unless the call comes from the select-mode push),
            // while a dialog is open or while a request is pending. Outside the play phase, it
            // tells the player either to draw first or to wait for their turn.
            if (!HasGame || (dragged != null && !fromPush) || hud.DialogOpen || busy)
            {
                return false;
            }

            if (!MyPlayPhase)
            {
                hud.ShowToast(MyTurn ? "Önce taş çek" : what + " açmak için sıranı bekle");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Open with melds. EL AÇ sends every valid group on the rack; SEÇİLEN
        /// PERLERİ AÇ sends only the selected ones. Before opening, the melds must
        /// add up to 101 unless they use up the hand but one tile. A player who
        /// opened with pairs may no longer open melds.
        /// </summary>
        private void OpenMelds(bool onlySelected)
        {
            if (!CanOpenNow("Per", onlySelected))
            {
                return;
            }

            // Once a player has opened with pairs, new melds are refused; lay-offs stay possible.
            if (yb.Opened[0] == Okey101Open.Pairs)
            {
                hud.ShowToast("Çift açtın: yeni per açamazsın, taş işleyebilirsin");
                return;
            }

            int points;
            List<List<int>> groups = onlySelected
                ? SelectedValidGroups(out points)
                : ValidRackGroups(out points);
            if (groups.Count == 0)
            {
                hud.ShowToast(onlySelected ? "Seçili per yok" : "Istakanda yan yana dizili per yok (SERİ DİZ'i dene)");
                return;
            }

            int usedTiles = 0;
            foreach (List<int> group in groups)
            {
                usedTiles += group.Count;
            }

            // Using every tile but one finishes the hand, and that waives the 101 threshold. For
            // example, a 14-tile hand with groups using 13 tiles opens at any point total.
            bool finishing = usedTiles == MyHand.Count - 1;
            // The 101-point threshold applies only before opening; later melds need no minimum.
            if (yb.Opened[0] == Okey101Open.None && points < Okey101Game.OpenThreshold && !finishing)
            {
                hud.ShowToast((onlySelected ? "Seçili perlerin" : "Perlerin")
                    + " toplamı " + points + ". Açmak için en az 101 gerekli");
                return;
            }

            // Groups are sent as one formatted string, and select mode is closed after a selected
            // opening is sent.
            Send("melds", -1, OkeyOnlineSession.FormatGroups(groups));
            if (onlySelected)
            {
                SetSelectMode(false);
            }
        }

        private List<List<int>> SelectedValidGroups(out int points)
        {
            points = 0;
            // Only valid groups are passed to SelectedGroups, so TryMakeMeld cannot return null
            // when the points are summed.
            List<List<int>> valid = SelectedGroups(ValidRackGroups(out _));
            foreach (List<int> group in valid)
            {
                points += OkeyMeldRules.TryMakeMeld(group, yb.OkeyKind).Points;
            }

            return valid;
        }

        /// <summary>
        /// Turns select mode off when it is on. It refuses to turn it on after a pairs opening, and
        /// otherwise explains how to pick and push up groups.
        /// </summary>
        private void ToggleSelectMode()
        {
            if (!HasGame || dragged != null || hud.DialogOpen)
            {
                return;
            }

            if (SelectMode)
            {
                SetSelectMode(false);
                return;
            }

            if (yb.Opened[0] == Okey101Open.Pairs)
            {
                hud.ShowToast("Çift açtın: yeni per açamazsın, taş işleyebilirsin");
                return;
            }

            SetSelectMode(true);
            hud.ShowToast("Açmak istediğin perlerin bir taşına dokun, sonra yukarı itip bırak");
        }

        protected override bool CanSelectGroup(List<int> group)
        {
            // Only groups that form a valid meld can be selected, and only in 101.
            return Is101 && OkeyMeldRules.TryMakeMeld(group, yb.OkeyKind) != null;
        }

        protected override void SelectedPushedUp()
        {
            // Pushing the selected groups up opens them, passing onlySelected so that CanOpenNow
            // allows the drag still in progress.
            OpenMelds(true);
        }

        private void OpenPairs()
        {
            if (!CanOpenNow("Çift"))
            {
                return;
            }

            // After a meld opening, pairs may go down only while another player has opened with
            // pairs, which AnyPairOpener checks.
            if (yb.Opened[0] == Okey101Open.Melds && !yb.AnyPairOpener(0))
            {
                hud.ShowToast("Masada çift açan yok: elini perle açtığın için çift indiremezsin");
                return;
            }

            List<List<int>> pairs = PairGroups();
            if (pairs.Count == 0)
            {
                hud.ShowToast("Elinde çift yok");
                return;
            }

            // Before opening, at least 5 pairs are needed; after opening, any number of pairs may
            // be sent.
            if (yb.Opened[0] == Okey101Open.None && pairs.Count < Okey101Game.MinOpenPairs)
            {
                hud.ShowToast(pairs.Count + " çiftin var. Çift açmak için en az 5 çift gerekli");
                return;
            }

            Send("pairs", -1, OkeyOnlineSession.FormatGroups(pairs));
        }

        // ---- Feedback markers on the real table --------------------------

        // Where a dragged tile would land: the finish spot for a finishing
        // discard (standard), the okey it would take back from a meld, or the
        // meld slot it would be laid off into (101, after opening).
        protected override bool DropPreview(int tile, Vector2 point, out Vector3 position, out float scale)
        {
            // Mirrors the drop rules to show where a dragged tile would land. Unlike the drop
            // itself, nothing is previewed in 101 before the hand is opened.
            position = default;
            scale = 1f;
            if (!MyPlayPhase)
            {
                return false;
            }

            if (!Is101)
            {
                if ((NearWorld(point, Okey3DLayout.PileCenter, 0.2f)
                        || NearWorld(point, Okey3DLayout.IndicatorSpot, 0.16f))
                    && std.FinishKind(0, tile) != OkeyHandResult.None)
                {
                    position = Okey3DLayout.FinishSpot;
                    scale = Okey3DLayout.TableTileScale;
                    return true;
                }

                return false;
            }

            if (yb.Opened[0] == Okey101Open.None)
            {
                return false; // drops are ignored before opening
            }

            int meldIndex = OkeyMeldUnder(point, yb.Melds, yb.OkeyKind);
            List<int> takenTiles;
            if (meldIndex >= 0 && yb.OkeySwapTiles(0, tile, meldIndex, out takenTiles) != null && takenTiles.Count > 0)
            {
                // Over the okey that would be taken back.
                Vector3 anchor = tiles[takenTiles[0]].transform.position;
                // The preview sits at the okey's x and z, lifted to a fixed height of 0.3.
                position = new Vector3(anchor.x, 0.3f, anchor.z);
                return true;
            }

            // The preview lands where the lay-off would commit.
            if (yb.Hands[0].Count >= 2
                && !(yb.Opened[0] == Okey101Open.Pairs && yb.LayOffsThisTurn >= Okey101Game.PairOpenerLayOffLimit)
                && LayOffTarget(yb.Melds, tile, yb.OkeyKind, point, out float distance, out float areaDistance, out position) >= 0
                && areaDistance <= 0.16f
                && distance <= 0.3f)
            {
                // Reached only when at least two tiles remain in the hand, a pairs opener is still
                // under the per-turn lay-off limit, and the target meets the same 0.16 area and
                // 0.3 fit distances as the drop.
                return true;
            }

            return false;
        }

        // The discard marker while the player may discard, the take marker while
        // the player may draw and a discard can be taken.
        protected override void GetMarkerState(out bool discardHot, out bool takeHot)
        {
            // The take marker also needs a takeable discard, so it stays dark when the discards
            // offer nothing.
            discardHot = MyPlayPhase;
            takeHot = MyTurn && Phase == OkeyTurnPhase.Draw && AvailableDiscard() >= 0;
        }

        /// <summary>
        /// Places every tile: pile, indicator, racks, discards and, for 101, the table melds;
        /// standard games add the finish tile and the reveal. With deal true, rack tiles get
        /// staggered delays from Delay.
        /// </summary>
        protected override void Layout(bool deal = false)
        {
            if (!HasGame)
            {
                return;
            }

            int order = 0;
            // Returns 0.25 s plus 0.008 s for each tile already handed out. For example, the 10th
            // call gives 0.25 + 9 × 0.008 = 0.322 s. Without dealing it always returns 0.
            float Delay()
            {
                if (!deal)
                {
                    return 0f;
                }

                return 0.25f + order++ * 0.008f;
            }

            if (Is101)
            {
                LayoutPile(yb.DrawPile);
                // The indicator lies face up beside the pile.
                Place(yb.IndicatorTile, 1, Okey3DLayout.IndicatorSpot101, Okey3DLayout.FaceUp, Okey3DLayout.TableTileScale, 0f, true);

                if (watching)
                {
                    LayoutClosedRack(yb.Hands[0], Delay);
                }
                else
                {
                    LayoutMyRack(Delay);
                }

                for (int seat = 1; seat < 4; seat++)
                {
                    LayoutBotRack(seat, yb.Hands[seat], Delay);
                }

                for (int seat = 0; seat < 4; seat++)
                {
                    LayoutDiscards(seat, yb.Discards[seat]);
                }

                LayoutMelds();
                return;
            }

            LayoutPile(std.DrawPile);
            Place(std.IndicatorTile, 1, Okey3DLayout.IndicatorSpot, Okey3DLayout.FaceUp, Okey3DLayout.TableTileScale, 0f, true);
            if (std.FinishTile >= 0)
            {
                // The finishing tile lies face down, lifted by 0.57 over the finish spot.
                Place(std.FinishTile, 2, Okey3DLayout.FinishSpot + new Vector3(0f, 0.57f, 0f),
                    Okey3DLayout.FaceDown, Okey3DLayout.TableTileScale, 0f, true);
            }

            // A spectator's seat 0 shows its revealed winning hand, otherwise
            // the closed rack.
            if (!watching)
            {
                LayoutMyRack(Delay);
            }
            else if (revealSeat == 0 && reveal != null)
            {
                LayoutReveal();
            }
            else
            {
                LayoutClosedRack(std.Hands[0], Delay);
            }

            // A seat that holds the reveal shows the revealed hand instead of its rack.
            for (int seat = 1; seat < 4; seat++)
            {
                if (seat == revealSeat && reveal != null)
                {
                    LayoutReveal();
                }
                else
                {
                    LayoutBotRack(seat, std.Hands[seat], Delay);
                }
            }

            for (int seat = 0; seat < 4; seat++)
            {
                LayoutDiscards(seat, std.Discards[seat]);
            }
        }

        /// <summary>
        /// Lay the finished hand face up around the reveal spot: groups side by
        /// side, centred, with gaps between them.
        /// </summary>
        private void LayoutReveal()
        {
            // The total width is the tile count times pitch plus one gap between each pair of
            // groups, and starting from minus half of it centres the row. For example, groups of 3
            // and 2 tiles span 5 pitches plus one gap, which is 5.45 pitches.
            float pitch = 1.3779999f;
            float gap = pitch * 0.45f;
            float total = -gap;
            foreach (List<int> group in reveal)
            {
                total += group.Count * pitch + gap;
            }

            float x = -total * 0.5f + pitch * 0.5f;
            foreach (List<int> group in reveal)
            {
                foreach (int tile in group)
                {
                    Place(tile, 3, Okey3DLayout.RevealCenter + new Vector3(x, 0f, 0f),
                        Okey3DLayout.FaceUp, Okey3DLayout.RevealTileScale, 0f, true);
                    x += pitch;
                }

                x += gap;
            }
        }

        private void LayoutMelds()
        {
            // Each seat keeps its own x cursor and row count, so melds are placed left to right in
            // their owner's area in table order.
            var cursors = new float[4];
            var rows = new int[4];
            for (int seat = 0; seat < 4; seat++)
            {
                cursors[seat] = Okey3DLayout.MeldAreaOf(seat).XMin;
            }

            for (int index = 0; index < yb.Melds.Count; index++)
            {
                OkeyTableMeld meld = yb.Melds[index];
                int seat = meld.Owner;
                var area = Okey3DLayout.MeldAreaOf(seat);
                float meldWidth = meld.Tiles.Count * Okey3DLayout.MeldPitch;

                // Wrap to the next row when the meld would cross the area's far
                // edge; a meld alone on its row stays there.
                if (cursors[seat] + meldWidth > area.XMax + 0.01f && cursors[seat] > area.XMin + 0.01f)
                {
                    rows[seat]++;
                    cursors[seat] = area.XMin;
                }

                // Rows step by ZStep from ZFirst, and each tile is centred in its own MeldPitch
                // slot.
                float z = area.ZFirst + rows[seat] * area.ZStep;
                for (int i = 0; i < meld.Tiles.Count; i++)
                {
                    Vector3 meldPosition = new Vector3(cursors[seat] + (i + 0.5f) * Okey3DLayout.MeldPitch, 0f, z);
                    Place(meld.Tiles[i], 100 + index, meldPosition, Okey3DLayout.FaceUp, 1f, 0f, true);
                }

                cursors[seat] += meldWidth + Okey3DLayout.MeldGap;
            }
        }

        protected override void OnRackChanged()
        {
            RefreshInfo();
        }

        /// <summary>
        /// Updates the 101 button captions. Before opening, EL AÇ shows the valid meld points out
        /// of 101 and ÇİFT AÇ the pair count out of 5. The select button is hidden after a pairs
        /// opening, during the deal and once the hand is over.
        /// </summary>
        private void RefreshInfo()
        {
            if (!Is101 || !HasGame || openButton == null)
            {
                return;
            }

            Okey101Open opened = yb.Opened[0];
            if (SelectMode)
            {
                // Leave select mode once pairs are opened or the hand is over.
                if (opened == Okey101Open.Pairs || HandOver)
                {
                    SetSelectMode(false);
                }
            }

            selectButton.gameObject.SetActive(opened != Okey101Open.Pairs && !HandOver && !dealing);
            if (SelectMode)
            {
                // In select mode, the caption shows the points of the selected valid melds out of
                // 101, but only before opening.
                SelectedValidGroups(out int selectedPoints);
                OkeyHud.SetCaption(selectButton, opened == Okey101Open.None
                    ? "SEÇİMİ KAPAT\n<size=75%>seçili " + selectedPoints + "/101</size>"
                    : "SEÇİMİ KAPAT");
            }
            else
            {
                OkeyHud.SetCaption(selectButton, "SEÇİLEN\nPERLERİ AÇ");
            }

            if (opened != Okey101Open.None || HandOver || dealing)
            {
                OkeyHud.SetCaption(openButton, opened == Okey101Open.Melds ? "PER AÇ" : "EL AÇ");
                OkeyHud.SetCaption(pairsButton, "ÇİFT AÇ");
                return;
            }

            ValidRackGroups(out int points);
            OkeyHud.SetCaption(openButton, "EL AÇ  " + points + "/101");
            OkeyHud.SetCaption(pairsButton, "ÇİFT AÇ  " + PairGroups().Count + "/5");
        }

        private void RefreshHud()
        {
            if (!HasGame)
            {
                return;
            }

            // Each seat caption adds its 101 opening kind. Guests get no further note; for other
            // seats bot, exited and disconnected are checked in that order, and only the first
            // that applies is shown.
            for (int i = 0; i < 4; i++)
            {
                string caption = names[i];
                if (Is101 && yb.Opened[i] == Okey101Open.Melds)
                {
                    caption += "  • açtı";
                }
                else if (Is101 && yb.Opened[i] == Okey101Open.Pairs)
                {
                    caption += "  • çift";
                }

                if (!table.Flagged(view.guests, i))
                {
                    if (table.Flagged(view.bots, i))
                    {
                        caption += "  (yerine bot)";
                    }
                    else if (table.Flagged(view.exited, i))
                    {
                        caption += "  (çıktı)";
                    }
                    else if (table.Flagged(view.disconnected, i))
                    {
                        caption += "  (bağlantı yok)";
                    }
                }

                hud.SetSeat(i, caption, !HandOver && !dealing && CurrentSeat == i);
            }

            hud.SetPileCount(Is101 ? yb.DrawPile.Count : std.DrawPile.Count);
            var scores = new int[4];
            for (int i = 0; i < 4; i++)
            {
                scores[i] = Is101 ? yb.Totals[i] : Mathf.Max(0, std.Scores[i]);
            }

            hud.SetScores(names, scores);

            if (returnButton != null)
            {
                // The give-back button shows only in the 101 play phase while the tile taken from
                // the discards is still in the hand.
                returnButton.gameObject.SetActive(Is101 && MyPlayPhase
                    && yb.TakenDiscard >= 0 && yb.Hands[0].Contains(yb.TakenDiscard));
            }

            // The status line follows a fixed order: cancelled, dealing, hand over, another seat
            // playing, then the player's own draw or play hint.
            if (view.cancelled)
            {
                hud.SetStatus("Oyun kapatıldı");
            }
            else if (dealing)
            {
                hud.SetStatus("Taşlar dağıtılıyor…");
            }
            else if (HandOver)
            {
                hud.SetStatus("El bitti");
            }
            else if (CurrentSeat != 0 || watching)
            {
                hud.SetStatus(names[CurrentSeat] + " oynuyor…");
            }
            else if (Phase == OkeyTurnPhase.Draw)
            {
                hud.SetStatus("Sıra sende: ortadan ya da solundan taş çek");
            }
            else if (Is101)
            {
                hud.SetStatus(yb.Opened[0] == Okey101Open.None
                    ? "Sıra sende: açabiliyorsan aç, sonra sağına taş at"
                    : "Sıra sende: per aç, taş işle ya da sağına taş at");
            }
            else if (CanFinish())
            {
                hud.SetStatus("Elin bitiyor! Fazla taşı ortaya bırak");
            }
            else
            {
                hud.SetStatus("Sıra sende: sağına bir taş at");
            }

            RefreshInfo();
        }

        /// <summary>
        /// True if discarding any one tile of the hand would finish it. The status line uses this
        /// to tell the player to drop the extra tile in the middle.
        /// </summary>
        private bool CanFinish()
        {
            foreach (int tile in std.Hands[0])
            {
                if (std.FinishKind(0, tile) != OkeyHandResult.None)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
