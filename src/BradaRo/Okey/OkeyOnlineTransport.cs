/*
 * Supplies views and carries moves for the online table through coroutines that report back via
 * callbacks. The HTTP transport reads state from a watch or state endpoint and posts actions and
 * leave requests as JSON with a session token header. It hands null to the callback when the
 * request or its JSON fails. The loopback transport keeps a whole session as an exported string
 * and re-imports it on each call. It lets bots move on polls, then re-exports the session and
 * builds a view in the same JSON shape.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace BradaRo.Okey
{
    /// <summary>
    /// Online okey'in görünümü aldığı ve hamleleri gönderdiği yer. İki taşıma vardır:
    /// sunucuyla HTTP üzerinden konuşan ve tüm oturumu bu cihazda botlarla kuran.
    /// </summary>
    public interface IOkeyOnlineTransport
    {
        /// <summary>
        /// Each method is a coroutine; the view callback receives null when no usable view is
        /// available.
        /// </summary>
        IEnumerator GetState(Action<OkeyOnlineView> done);
        IEnumerator Send(string action, int tile, string groups, int meldIndex, Action<OkeyOnlineView> done);
        IEnumerator Leave(Action done);
    }

    public sealed class OkeyHttpTransport : IOkeyOnlineTransport
    {
        readonly string baseUrl;
        readonly string playerId;
        readonly bool watch;

        /// <summary>
        /// JsonUtility serializes the public fields of this Serializable class into the request
        /// body.
        /// </summary>
        [Serializable] class ActionRequest { public string playerId, action; public int tile; public string groups; public int meldIndex; }

        public OkeyHttpTransport(string matchId, string playerId, bool watch = false)
        {
            baseUrl = "https://www.game-server.example/api/okey-matches/" + matchId + "/";
            this.playerId = playerId;
            this.watch = watch;
        }

        public IEnumerator GetState(Action<OkeyOnlineView> done)
        {
            // Spectators poll the watch endpoint and players the state endpoint, both identified
            // by playerId in the query.
            using (var request = UnityWebRequest.Get(baseUrl + (watch ? "watch" : "state") + "?playerId=" + playerId))
            {
                AddSession(request);
                request.timeout = 10;
                ServerConfig.AddSession(request);
                yield return request.SendWebRequest();
                done?.Invoke(Parse(request));
            }
        }

        public IEnumerator Send(string action, int tile, string groups, int meldIndex, Action<OkeyOnlineView> done)
        {
            // Spectators cannot act: the callback gets null at once and no request is sent.
            if (watch) { done?.Invoke(null); yield break; }
            string json = JsonUtility.ToJson(new ActionRequest { playerId = playerId,
                action = action, tile = tile, groups = groups ?? "", meldIndex = meldIndex });
            using (var request = Post(baseUrl + "action", json))
            {
                ServerConfig.AddSession(request);
                yield return request.SendWebRequest();
                done?.Invoke(Parse(request));
            }
        }

        public IEnumerator Leave(Action done)
        {
            // Spectators leave without contacting the server; for players, done runs after the
            // request whatever its result.
            if (watch) { done?.Invoke(); yield break; }
            string json = JsonUtility.ToJson(new ActionRequest { playerId = playerId, action = "leave" });
            using (var request = Post(baseUrl + "leave", json))
            {
                ServerConfig.AddSession(request);
                yield return request.SendWebRequest();
                done?.Invoke();
            }
        }

        /// <summary>
        /// The buffer download handler lets Parse read the response text; the body is the raw UTF-8
        /// JSON.
        /// </summary>
        static UnityWebRequest Post(string url, string json)
        {
            var request = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST)
            {
                uploadHandler = new UploadHandlerRaw(System.Text.Encoding.UTF8.GetBytes(json)),
                downloadHandler = new DownloadHandlerBuffer(), timeout = 10,
            };
            request.SetRequestHeader("Content-Type", "application/json");
            AddSession(request);
            return request;
        }

        static void AddSession(UnityWebRequest request)
        {
            // Uses the saved account session token, or an empty value when none is stored.
            request.SetRequestHeader("X-Session-Token", PlayerPrefs.GetString("AccountSessionToken", ""));
        }

        static OkeyOnlineView Parse(UnityWebRequest request)
        {
            // Null on a failed request, an empty body, JSON that JsonUtility rejects with
            // ArgumentException, or a view whose ok flag is false.
            if (request.result != UnityWebRequest.Result.Success
                || string.IsNullOrWhiteSpace(request.downloadHandler.text)) return null;
            try
            {
                var view = JsonUtility.FromJson<OkeyOnlineView>(request.downloadHandler.text);
                return view != null && view.ok ? view : null;
            }
            catch (ArgumentException) { return null; }
        }
    }

    /// <summary>Tüm oturumu YALNIZ bu cihazda kuran taşıma. Online ekran sunucudakiyle
    /// aynı biçimde bir görünüm alır. Yerel oyuncunun dışındaki yerleri botlar oynar;
    /// izleyicide el bitince sonraki el kendiliğinden başlatılır.</summary>
    public sealed class OkeyLoopbackTransport : IOkeyOnlineTransport
    {
        /// <summary>Bot sorusu gösterilecek oturma (-1: kimse).</summary>
        public static int TestBotAskSeat = -1;

        readonly int mySeat;
        readonly bool watch;
        /// <summary>
        /// The session lives only as this string; each call imports it, changes the copy and
        /// exports it back, so a change not followed by Export is lost.
        /// </summary>
        string stored;
        float nextBotTime;
        /// <summary>
        /// Time the watched hand was first seen over; -1 means no timer is running.
        /// </summary>
        float handOverSince = -1f;

        public OkeyLoopbackTransport(OkeyVariant variant, int mySeat, bool watch = false)
        {
            // -1 when watching, so bots play every seat.
            this.mySeat = watch ? -1 : mySeat;
            this.watch = watch;
            stored = OkeyOnlineSession.Create(variant, Environment.TickCount).Export();
        }

        public IEnumerator GetState(Action<OkeyOnlineView> done)
        {
            // Real-time delay, unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(0.05f);
            var session = Load();
            StepBots(session);
            // İzleyicide el bittikten en az 7 sn sonra sonraki el başlatılır.
            if (watch) StartNextHandWhenWatching(session);
            stored = session.Export();
            done?.Invoke(View(session, ""));
        }

        void StartNextHandWhenWatching(OkeyOnlineSession session)
        {
            if (!session.HandOver || session.MatchOver || session.Cancelled)
            {
                handOverSince = -1f;
                return;
            }
            // Starts the timer on the first poll after the hand ends; after 7 seconds of unscaled
            // time, each of the four seats sends "next" for the completed hand number.
            if (handOverSince < 0f) handOverSince = Time.unscaledTime;
            if (Time.unscaledTime - handOverSince < 7f) return;
            handOverSince = -1f;
            int completed = session.HandNumber;
            for (int s = 0; s < 4; s++) session.Apply(s, "next", completed, "", -1);
        }

        public IEnumerator Send(string action, int tile, string groups, int meldIndex, Action<OkeyOnlineView> done)
        {
            yield return new WaitForSecondsRealtime(0.08f);
            if (watch) { done?.Invoke(null); yield break; }
            var session = Load();
            string error;
            // For bot answers, the tile argument carries the seat being asked about, and the test
            // prompt is cleared either way.
            if (action == "botyes" || action == "botno")
            {
                if (action == "botyes") session.AcceptBot(tile);
                else session.DeclineBot(tile);
                TestBotAskSeat = -1;
                error = "";
            }
            else error = session.Apply(mySeat, action, tile, groups, meldIndex);
            stored = session.Export();
            // Gives the player 0.6 seconds before the next bot move.
            nextBotTime = Time.unscaledTime + 0.6f;
            done?.Invoke(View(session, error));
        }

        /// <summary>
        /// Nothing to release locally.
        /// </summary>
        public IEnumerator Leave(Action done) { yield return null; done?.Invoke(); }

        OkeyOnlineSession Load()
        {
            return OkeyOnlineSession.Import(stored, Environment.TickCount);
        }

        OkeyOnlineView View(OkeyOnlineSession session, string error)
        {
            // The local player is shown as "Sen"; admin is mySeat, which is -1 for spectators.
            string[] names = { "Ali", "Ayşe", "Can", "Deniz" };
            var list = new System.Text.StringBuilder("\"participants\":[");
            for (int i = 0; i < 4; i++)
            {
                if (i > 0) list.Append(',');
                list.Append("{\"playerId\":\"p").Append(i).Append("\",\"displayName\":\"")
                    .Append(i == mySeat ? "Sen" : names[i]).Append("\",\"seatIndex\":").Append(i).Append('}');
            }
            list.Append("],\"disconnected\":[],\"exited\":[],\"botAsk\":[");
            // Lists the test prompt only for another seat not already played by a bot.
            if (TestBotAskSeat >= 0 && TestBotAskSeat != mySeat && !session.IsBot(TestBotAskSeat))
                list.Append(TestBotAskSeat);
            list.Append("],\"admin\":").Append(mySeat).Append(",\"error\":\"").Append(error).Append('"');
            // A spectator view is built for seat 0.
            return JsonUtility.FromJson<OkeyOnlineView>(session.BuildViewJson(watch ? 0 : mySeat, list.ToString(), watch));
        }

        void StepBots(OkeyOnlineSession session)
        {
            // At most one bot move per call, no more often than every 0.5 seconds. No move is made
            // while the hand is over, the session is cancelled or it is the player's turn.
            if (session.Cancelled || session.HandOver || session.Current == mySeat
                || Time.unscaledTime < nextBotTime) return;
            nextBotTime = Time.unscaledTime + 0.5f;
            int seat = session.Current;
            if (session.Is101)
            {
                var game = session.YuzBir;
                if (game.Phase == OkeyTurnPhase.Draw)
                {
                    // When the chosen draw call returns a negative value, the pile draw is called.
                    if (Okey101Bot.WantsDiscard(game, seat) ? game.TakeDiscard() < 0 : game.DrawFromPile() < 0) game.DrawFromPile();
                }
                else
                {
                    int safety = 0;
                    // MeldStep repeats while it reports progress, capped at 60 steps.
                    while (safety++ < 60 && Okey101Bot.MeldStep(game, seat)) { }
                    // If the rules require using the taken discard, the bot returns it, melds
                    // again and discards once more.
                    if (game.Discard(Okey101Bot.ChooseDiscard(game, seat)) == Okey101Error.MustUseTakenTile)
                    {
                        game.ReturnTakenDiscard();
                        safety = 0;
                        while (safety++ < 60 && Okey101Bot.MeldStep(game, seat)) { }
                        game.Discard(Okey101Bot.ChooseDiscard(game, seat));
                    }
                }
            }
            else
            {
                var game = session.Standard;
                if (game.Phase == OkeyTurnPhase.Draw)
                {
                    // A negative result from the chosen draw is followed by one TakeDiscard call.
                    if (OkeyBot.ShouldTakeDiscard(game, seat) ? game.TakeDiscard() < 0 : game.DrawFromPile() < 0) game.TakeDiscard();
                }
                else
                {
                // The bot picks the tile and whether to finish with it, then finishes or discards
                // it.
                int discard = OkeyBot.ChooseDiscard(game, seat, out bool finish);
                if (finish) game.Finish(discard); else game.Discard(discard);
                }
            }
            session.Touch();
        }
    }
}
