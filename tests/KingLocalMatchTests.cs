/*
 * Drives King matches against the computer through the real scenes: it opens the KingMainMenu,
 * presses its buttons and then plays or watches the KingGame scene until a deal or the whole match
 * is scored. The test steps are run by Engine.RunUntil polling lambdas. Each lambda reads the
 * controller's LatestState and the KingBotContext.Match behind it, then presses the buttons that
 * TestKit finds. KingBotContext and KingBotDriver are static, so the constructor and Dispose reset
 * them around every test. The scene tests lean on two helpers from KingRulesTests that build a
 * match and play its deals.
 */
using System;
using System.Linq;
using BradaRo.King;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>King against the computer, from the King menu's buttons through the KingGame scene.</summary>
    public class KingLocalMatchTests : IDisposable
    {
        public KingLocalMatchTests()
        {
            // Booting comes first so that the scene checks below see the app's own starting scene.
            TestKit.Boot();
            // A first start signs in as a guest and moves on; that finishes before this test sets its prefs.
            if (SceneManager.GetActiveScene().name == "SignUp" && !GuestAccount.IsGuest)
                TestKit.Until(() => SceneManager.GetActiveScene().name != "SignUp", 5);
            // These statics outlive a test. Clearing the match makes the menu offer a fresh game
            // unless a test stores its own match, and 12 is the bot search width for card and
            // contract choices.
            KingBotContext.Match = null;
            KingBotDriver.AutoPlayHuman = false;
            KingBotDriver.Worlds = 12;
            KingBotDriver.ContractWorlds = 12;
        }

        public void Dispose()
        {
            // Tests speed time up to 40 or 100. Putting the time scale back keeps a later test
            // from running its timing windows at that speed.
            Time.timeScale = 1f;
            KingBotDriver.AutoPlayHuman = false;
            KingBotContext.Match = null;
            // Leave runs after the match is cleared, so no bot context carries into the next test.
            KingBotContext.Leave();
        }

        static Button ButtonAt(Transform root, string path) => root.Find(path).GetComponent<Button>();
        static string Label(Button button) => button.GetComponentInChildren<TMP_Text>(true).text;

        /// <summary>
        /// Loads the menu, checks that the computer button's label matches what the stored match
        /// state implies, and waits up to 10 s for KingGame to show a controller that has received
        /// its first state.
        /// </summary>
        static KingGameController OpenGameFromMenu(string expectedLabel)
        {
            TestKit.Load("KingMainMenu");
            var menu = Object.FindFirstObjectByType<KingMainMenuController>();
            var computer = ButtonAt(menu.transform, "ComputerButton");
            Assert.Equal(expectedLabel, Label(computer));
            TestKit.Press(computer);
            KingGameController game = null;
            // The assignment inside the condition captures the controller on the same poll that
            // proves it has a state.
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingGame" &&
                (game = Object.FindFirstObjectByType<KingGameController>()) != null && game.LatestState != null, 10));
            return game;
        }

        /// <summary>The hand as RenderHand lays it out: clubs, diamonds, spades, hearts, each high to low.</summary>
        internal static KingCardDto[] Ordered(KingInitialStateDto state) => state.hand
            .OrderBy(c => c.suit == 2 ? 3 : c.suit == 3 ? 2 : c.suit).ThenByDescending(c => c.rank).ToArray();

        [Fact]
        public void LocalMatch_PlayerChoosesAndPlaysThroughTheSceneButtons()
        {
            // With no stored match the button offers a new game.
            var game = OpenGameFromMenu("BİLGİSAYARA KARŞI OYNA");
            var match = KingBotContext.Match;
            Assert.NotNull(match);
            // Seat 0 is the local player, and the scene must name them as the match does.
            Assert.Equal(match.NameOf(0), game.LatestState.participants[0].displayName);
            Time.timeScale = 40f;

            var root = game.transform;
            var contractPanel = root.Find("ContractPanel").gameObject;
            var hand = root.Find("LocalHand");
            string[] names = { "NoTricks", "NoHearts", "NoQueens", "NoMen", "LastTwo", "Rifki", "Trump" };
            float panelSeenAt = -1f, clickedAt = 0f;
            bool chose = false, refused = false;
            int played = 0, waitingFor = -1;
            // This state machine runs once per poll. It stops once a deal chosen by seat 0 is
            // complete. While a played card is pending it waits. When the contract panel is up it
            // picks a contract. Otherwise, on the player's turn, it plays a card.
            Assert.True(Engine.RunUntil(() =>
            {
                var state = game.LatestState;
                int inHand = match.ViewFor(0, DateTime.UtcNow)?.hand.Count ?? 0;
                if (chose && played > 0 && state.dealHistory.Any(d => d.isComplete && d.selectorSeat == 0)) return true;
                // waitingFor holds the hand size at the moment of the click. For example, a click
                // with 13 cards waits until the engine reports 12 and then counts one play. If the
                // size has not changed after 2 s of unscaled time, the test drops the wait and
                // retries.
                if (waitingFor >= 0)
                {
                    // The card flies to the table first, then the engine takes it.
                    if (inHand != waitingFor) { played++; waitingFor = -1; }
                    else if (Time.unscaledTime - clickedAt > 2f) waitingFor = -1;
                    return false;
                }
                if (contractPanel.activeSelf)
                {
                    // The panel ignores taps for its first 0.8 s.
                    if (panelSeenAt < 0) panelSeenAt = Time.unscaledTime;
                    // Waiting 0.9 s measured on the unscaled clock clears the panel's lock even at
                    // time scale 40.
                    if (Time.unscaledTime - panelSeenAt < 0.9f) return false;
                    panelSeenAt = -1f;
                    // Takes the first pressable contract in panel order, skipping Rifki. Its index
                    // doubles as the contract number asserted below.
                    int pick = Array.FindIndex(names, n => n != "Rifki" && ButtonAt(contractPanel.transform, n).interactable);
                    TestKit.Press(ButtonAt(contractPanel.transform, names[pick]));
                    // Trump also asks for a suit. Pressing Spades is why a Trump selection is
                    // expected to carry suit 3.
                    if (names[pick] == "Trump") TestKit.Press(ButtonAt(root, "TrumpSuitPanel/Spades"));
                    Assert.True(root.Find("ContractConfirmationPanel").gameObject.activeSelf);
                    TestKit.Press(ButtonAt(root, "ContractConfirmationPanel/Confirm"));
                    var selection = match.Selections.Last();
                    Assert.Equal(0, selection.selectorSeat);
                    Assert.Equal(pick, selection.contract);
                    Assert.Equal(pick == 6 ? 3 : -1, selection.trumpSuit);
                    chose = true;
                    return false;
                }
                if (state.legalCards.Length == 0 || state.currentPlayerSeat != 0 ||
                    state.hand.Length != hand.Cast<Transform>().Count(c => c.gameObject.activeSelf)) return false;
                var ordered = Ordered(state);
                bool IsLegal(KingCardDto c) => state.legalCards.Any(l => l.suit == c.suit && l.rank == c.rank);
                int illegal = Array.FindIndex(ordered, c => !IsLegal(c));
                // An illegal card is tried once per test, on the first turn where the hand holds
                // one. The hand size must not change.
                if (!refused && illegal >= 0)
                {
                    // A card that does not follow suit is explained, not played.
                    TestKit.Press(hand.GetChild(illegal).GetComponent<Button>());
                    Assert.Equal(inHand, match.ViewFor(0, DateTime.UtcNow).hand.Count);
                    Assert.Equal("BU KARTI OYNAYAMAZSIN • AÇILAN RENGE UYMALISIN", root.Find("GameToast/Message").GetComponent<TMP_Text>().text);
                    refused = true;
                }
                // After any refusal, the first legal card in display order is played in the same
                // turn.
                TestKit.Press(hand.GetChild(Array.FindIndex(ordered, IsLegal)).GetComponent<Button>());
                waitingFor = inHand;
                clickedAt = Time.unscaledTime;
                return false;
            }, 120), "no deal of the player's contract was scored");
            Assert.True(refused, "no card against suit was tried");
            var scored = game.LatestState.dealHistory.First(d => d.isComplete && d.selectorSeat == 0);
            // Each contract index has a fixed total over all seats. For example, NoTricks (0) must
            // sum to -650 and Trump (6) to 650.
            Assert.Equal(new[] { -650, -390, -400, -480, -360, -320, 650 }[scored.contract], scored.scores.Sum());
            // The scene's running scores must equal the match's own totals.
            Assert.Equal(match.TotalScores(), game.LatestState.scores);
        }

        /// <summary>
        /// The end is reached only when the state says the match is complete and the rematch panel
        /// is visible.
        /// </summary>
        static bool RematchShown(KingGameController game)
            => game.LatestState != null && game.LatestState.isComplete && game.transform.Find("RematchPanel").gameObject.activeSelf;

        [Fact]
        public void BotOnlyMatch_RunsToItsEnd_ThenShareAndBackToTheMenu()
        {
            // With AutoPlayHuman set, the bots also play seat 0, so the whole match runs without
            // presses.
            KingBotDriver.AutoPlayHuman = true;
            var game = OpenGameFromMenu("BİLGİSAYARA KARŞI OYNA");
            var match = KingBotContext.Match;
            Time.timeScale = 100f;
            // The time scale stays: at scale 1 the last deal's windows would be long again and reopen it.
            Assert.True(Engine.RunUntil(() => RematchShown(game), 240), "the bot-only match did not end");

            var end = game.LatestState;
            // Every scheduled deal has to appear in the history, and every one has to be complete.
            Assert.Equal(KingLocalMatch.DealCount, end.dealHistory.Length);
            Assert.All(end.dealHistory, d => Assert.True(d.isComplete));
            Assert.Equal(0, end.scores.Sum());   // 8 trumps pay what the 12 penalty deals charge
            Assert.Equal(match.TotalScores(), end.scores);
            Assert.Equal("KING MAÇI BİTTİ", game.transform.Find("ContractText").GetComponent<TMP_Text>().text);

            // Sharing writes the result card (this device has no share sheet).
            string cards = System.IO.Path.Combine(Application.temporaryCachePath, "paylasim");
            // Clearing the folder first lets the check below count exactly the one image written
            // by this press.
            if (System.IO.Directory.Exists(cards)) System.IO.Directory.Delete(cards, true);
            TestKit.Press(ButtonAt(game.transform, "RematchPanel/Share"));
            Assert.True(System.IO.Directory.Exists(cards) && System.IO.Directory.GetFiles(cards, "*.png").Length == 1);
            // Declining the rematch returns to the menu. The bot context is expected to be gone
            // afterwards, and the button offers a new game again.
            TestKit.Press(ButtonAt(game.transform, "RematchPanel/No"));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingMainMenu", 5));
            TestKit.Frames(3);
            Assert.False(KingBotContext.Active);
            Assert.Null(KingBotContext.Match);
            Assert.Equal("BİLGİSAYARA KARŞI OYNA", Label(ButtonAt(Object.FindFirstObjectByType<KingMainMenuController>().transform, "ComputerButton")));
        }

        [Fact]
        public void UnfinishedMatch_ContinuesFromTheMenu_OnlyTheContractLeftIsOffered_AndRematchStartsANewOne()
        {
            // Nineteen deals already played; the last deal waits for the player's contract.
            int seed = 21;
            KingLocalMatch match;
            DateTime now;
            while ((match = KingRulesTests.NewMatch(seed, out now)).SelectorSeat(KingLocalMatch.DealCount) != 0) seed++;
            // Plays every deal but the last, leaving the match at DealCount.
            KingRulesTests.PlayDeals(match, ref now, new System.Random(seed), KingLocalMatch.DealCount - 1);
            Assert.Equal(KingLocalMatch.DealCount, match.CurrentDealNumber(DateTime.UtcNow));
            // Storing the match makes the menu offer to continue it rather than start fresh.
            KingBotContext.Match = match;

            var game = OpenGameFromMenu("BİLGİSAYARLA DEVAM ET");
            // Continuing must reuse the stored object, not a copy.
            Assert.Same(match, KingBotContext.Match);
            Assert.Equal(KingLocalMatch.DealCount, game.LatestState.dealNumber);

            // Contracts used up are refused on the panel: only what the schedule leaves can be pressed.
            var contractPanel = game.transform.Find("ContractPanel");
            Assert.True(Engine.RunUntil(() => contractPanel.gameObject.activeSelf, 5));
            Engine.Run(0.9);
            string[] names = { "NoTricks", "NoHearts", "NoQueens", "NoMen", "LastTwo", "Rifki", "Trump" };
            var available = match.AvailableContracts(0);
            // AvailableContracts lists its flags in the same order as names, so each flag must
            // match that button's interactable state.
            Assert.Equal(available, names.Select(n => ButtonAt(contractPanel, n).interactable).ToArray());
            // By the last deal some contract must already be used up, so the panel has at least
            // one refused button.
            Assert.Contains(false, available);
            int pick = Array.IndexOf(available, true);
            TestKit.Press(ButtonAt(contractPanel, names[pick]));
            // Hearts is expected to be recorded as suit 2.
            if (pick == 6) TestKit.Press(ButtonAt(game.transform, "TrumpSuitPanel/Hearts"));
            TestKit.Press(ButtonAt(game.transform, "ContractConfirmationPanel/Confirm"));
            var chosen = match.Selections.Last();
            Assert.Equal((KingLocalMatch.DealCount, 0, pick, pick == 6 ? 2 : -1), (chosen.dealNumber, chosen.selectorSeat, chosen.contract, chosen.trumpSuit));

            KingBotDriver.AutoPlayHuman = true;
            Time.timeScale = 100f;
            Assert.True(Engine.RunUntil(() => RematchShown(game), 60), "the last deal did not end");
            // Automatic play is turned off again before the rematch, so the new match waits on the
            // player.
            KingBotDriver.AutoPlayHuman = false;

            TestKit.Press(ButtonAt(game.transform, "RematchPanel/Yes"));
            // Back at scale 1, the new scene's early windows run at normal speed.
            Time.timeScale = 1f;
            KingGameController next = null;
            // The old controller may still be found while scenes swap, so the wait insists on a
            // different instance.
            Assert.True(Engine.RunUntil(() => (next = Object.FindFirstObjectByType<KingGameController>()) != null &&
                next != game && next.LatestState != null, 5));
            // A rematch replaces the match: a new object that starts at deal 1 with no history.
            Assert.NotSame(match, KingBotContext.Match);
            Assert.Equal(1, next.LatestState.dealNumber);
            Assert.Empty(next.LatestState.dealHistory);
            Assert.False(next.transform.Find("RematchPanel").gameObject.activeSelf);

            // Back to the menu mid-match: the match can be continued from there.
            TestKit.Press(ButtonAt(next.transform, "BackButton"));
            Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == "KingMainMenu", 5));
            TestKit.Frames(3);
            Assert.Equal("BİLGİSAYARLA DEVAM ET", Label(ButtonAt(Object.FindFirstObjectByType<KingMainMenuController>().transform, "ComputerButton")));
        }

        [Theory]
        [InlineData("GroupsButton", 1, "SignUp")]
        [InlineData("GroupsButton", 0, "KingMyGroups")]
        [InlineData("SettingsButton", 0, "Settings")]
        [InlineData("BackToGamesButton", 0, "GameSelection")]
        public void MenuButtons_OpenTheirScenes(string button, int guest, string scene)
        {
            // The guest flag decides where Groups leads: SignUp for a guest, KingMyGroups
            // otherwise. The old value is put back in finally, even when the assert fails.
            int wasGuest = PlayerPrefs.GetInt("IsGuestAccount", 0);
            PlayerPrefs.SetInt("IsGuestAccount", guest);
            try
            {
                TestKit.Load("KingMainMenu");
                TestKit.Press(ButtonAt(Object.FindFirstObjectByType<KingMainMenuController>().transform, button));
                Assert.True(Engine.RunUntil(() => SceneManager.GetActiveScene().name == scene, 5), "not in " + scene);
                TestKit.Frames(3);   // the scene starts before the account state is put back
            }
            finally { PlayerPrefs.SetInt("IsGuestAccount", wasGuest); }
        }
    }
}
