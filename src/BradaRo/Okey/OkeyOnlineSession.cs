/*
 * Holds one online Okey table that wraps either a standard OkeyGame or an Okey101Game and routes
 * every read and action to whichever one the variant selected. Player actions come in through
 * Apply, and bot-controlled seats advance through BotStep. Most changes increment Version. Export
 * writes the session's own "s." keys and then appends the game's export. Import reads those keys
 * back and passes the same full text to the game's Import. BuildViewJson renders a per-seat JSON
 * snapshot, and OkeyStateWriter and OkeyStateReader provide the shared key=value text format.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BradaRo.Okey
{
	// Online state for both standard Okey and 101 Okey: the running game, votes to end,
	// cancellation, bot-controlled seats and the admin seats.
	public sealed class OkeyOnlineSession
	{
		public OkeyVariant Variant { get; private set; }
		public OkeyGame Standard { get; private set; }
		public Okey101Game YuzBir { get; private set; }
		/// <summary>
		/// Starts at 1 and is incremented by each accepted change, so a client can compare numbers
		/// to tell whether its view is stale.
		/// </summary>
		public int Version { get; private set; }
		/// <summary>
		/// Bitmask of seats that voted to end the game, where bit n is seat n.
		/// </summary>
		public int EndVotes { get; private set; }
		public bool Cancelled { get; private set; }
		public const int SeatCount = 4;
		public const int VotesToEnd = 3;
		/// <summary>
		/// Bitmask of bot-controlled seats, where bit n is seat n; BotDeclined uses the same layout
		/// for seats whose bot offer was refused.
		/// </summary>
		public int BotSeats { get; private set; }
		public int BotDeclined { get; private set; }
		// Seats with admin rights, kept in the saved state; -1 when not assigned.
		public int OwnerSeat { get; private set; } = -1;
		public int CreatorSeat { get; private set; } = -1;
		private OkeyOnlineSession() { }

		public static OkeyOnlineSession Create(OkeyVariant variant, int seed)
		{
			// Only the game for the chosen variant is created, so the other game property stays
			// null and every accessor below branches on Is101 first.
			var session = new OkeyOnlineSession { Variant = variant, Version = 1 };
			if (variant == OkeyVariant.YuzBir)
			{
				session.YuzBir = new Okey101Game(seed);
				session.YuzBir.StartHand();
			}
			else
			{
				session.Standard = new OkeyGame(seed);
				session.Standard.StartHand();
			}
			return session;
		}

		public bool Is101 { get { return Variant == OkeyVariant.YuzBir; } }
		public int Current { get { return Is101 ? YuzBir.Current : Standard.Current; } }
		public bool HandOver { get { return Is101 ? YuzBir.HandOver : Standard.HandOver; } }
		/// <summary>
		/// A standard match counts as over only once its current hand is also over.
		/// </summary>
		public bool MatchOver { get { return Is101 ? YuzBir.MatchOver : Standard.HandOver && Standard.MatchOver; } }
		public int HandNumber { get { return Is101 ? YuzBir.HandNumber : Standard.HandNumber; } }
		public int[] Scores { get { return Is101 ? YuzBir.Totals : Standard.Scores; } }

		// The highest total wins a standard match, the lowest total wins a 101 match.
		// Returns -1 while the match is not over.
		public int MatchWinner
		{
			get
			{
				if (!MatchOver) return -1;
				var scores = Scores;
				// The comparisons are strict, so a tie goes to the lowest seat. For example,
				// standard scores {5,9,9,2} give seat 1.
				int best = 0;
				for (int i = 1; i < SeatCount; i++)
					if (Is101 ? scores[i] < scores[best] : scores[i] > scores[best]) best = i;
				return best;
			}
		}

		public void Touch() { Version++; }
		/// <summary>
		/// A seat outside 0..3 returns false before any shift is made.
		/// </summary>
		public bool IsBot(int seat) { return seat >= 0 && seat < SeatCount && (BotSeats & (1 << seat)) != 0; }
		public bool IsBotDeclined(int seat) { return seat >= 0 && seat < SeatCount && (BotDeclined & (1 << seat)) != 0; }

		/// <summary>
		/// Stores the seats as given, with no range check and no Version bump.
		/// </summary>
		public void SetAdminSeats(int ownerSeat, int creatorSeat)
		{
			OwnerSeat = ownerSeat;
			CreatorSeat = creatorSeat;
		}

		public void AcceptBot(int seat)
		{
			// Re-accepting a seat that is already a bot changes nothing and leaves Version alone.
			// Accepting also clears an earlier decline for that seat.
			if (seat < 0 || seat >= SeatCount || IsBot(seat)) return;
			BotSeats |= 1 << seat;
			BotDeclined &= ~(1 << seat);
			Version++;
		}

		public void DeclineBot(int seat)
		{
			// Declining leaves BotSeats untouched, so a seat can carry both flags.
			if (seat < 0 || seat >= SeatCount || IsBotDeclined(seat)) return;
			BotDeclined |= 1 << seat;
			Version++;
		}

		// Clears bot control and a declined bot offer for a seat whose player is back.
		// Returns false when neither flag was set.
		public bool PlayerReturned(int seat)
		{
			// An out-of-range seat has neither flag, so it returns false here before the masks are
			// touched.
			if (!IsBot(seat) && !IsBotDeclined(seat)) return false;
			BotSeats &= ~(1 << seat);
			BotDeclined &= ~(1 << seat);
			Version++;
			return true;
		}

		// Plays one step for the current seat when it is bot-controlled, then bumps the version.
		// In the draw phase the bot takes the discard or draws from the pile. Otherwise a standard
		// bot discards or finishes with its chosen tile; a 101 bot lays melds, then discards,
		// returning a taken discard it must use, or falls back to any tile that can be discarded.
		public bool BotStep()
		{
			if (Cancelled || HandOver || !IsBot(Current)) return false;
			int current = Current;
			if (Is101)
			{
				Okey101Game game = YuzBir;
				if (game.Phase == OkeyTurnPhase.Draw)
				{
					// Any negative result counts as a failed take or draw. After a failure, one
					// more pile draw is tried before the step gives up.
					int taken = Okey101Bot.WantsDiscard(game, current) ? game.TakeDiscard() : game.DrawFromPile();
					if (taken < 0 && game.DrawFromPile() < 0) return false;
				}
				else
				{
					int actions = 0;
					// Lays melds one step at a time while MeldStep reports progress. The cap of 60
					// keeps this loop bounded.
					while (actions++ < 60 && !game.HandOver && Okey101Bot.MeldStep(game, current)) { }
					if (!game.HandOver)
					{
						Okey101Error discarded = game.Discard(Okey101Bot.ChooseDiscard(game, current));
						// The game refused the discard because the taken tile has not been used
						// yet. Returning that tile instead counts as the bot's whole step.
						if (discarded == Okey101Error.MustUseTakenTile)
						{
							if (game.ReturnTakenDiscard() < 0) return false;
							Version++;
							return true;
						}
						// Any other refusal falls back to trying every tile in the hand.
						if (discarded != Okey101Error.None && !DiscardAny101(game, current)) return false;
					}
				}
			}
			else
			{
				OkeyGame game = Standard;
				if (game.Phase == OkeyTurnPhase.Draw)
				{
					bool taken = OkeyBot.ShouldTakeDiscard(game, current)
						? game.TakeDiscard() >= 0 : game.DrawFromPile() >= 0;
					// When the preferred source fails, a take and then a pile draw are each tried
					// once more.
					if (!taken && game.TakeDiscard() < 0 && game.DrawFromPile() < 0) return false;
				}
				else
				{
					bool finish;
					int tile = OkeyBot.ChooseDiscard(game, current, out finish);
					bool done = finish ? game.Finish(tile) : game.Discard(tile);
					if (!done)
					{
						// Iterates over a copy of the hand, so the enumeration stays valid when
						// Discard removes the tile from the live list.
						foreach (int handTile in new List<int>(game.Hands[current]))
						{
							if (game.Discard(handTile)) { done = true; break; }
						}
						if (!done) return false;
					}
				}
			}
			Version++;
			return true;
		}

		private static bool DiscardAny101(Okey101Game game, int player)
		{
			// Tries tiles in hand order and stops at the first one the game accepts; the copy
			// protects the enumeration the same way.
			foreach (int tile in new List<int>(game.Hands[player]))
			{
				if (game.Discard(tile) == Okey101Error.None) return true;
			}
			return false;
		}

		// Ends the session; seats, votes and bot state are left as they are.
		public void Cancel()
		{
			// A repeated cancel is ignored and does not bump Version.
			if (Cancelled) return;
			Cancelled = true;
			Version++;
		}

		public string Export()
		{
			var writer = new OkeyStateWriter();
			writer.Put("s.variant", (int)Variant);
			writer.Put("s.version", Version);
			writer.Put("s.votes", EndVotes);
			writer.Put("s.cancelled", Cancelled);
			writer.Put("s.bots", BotSeats);
			writer.Put("s.botno", BotDeclined);
			writer.Put("s.owner", OwnerSeat);
			writer.Put("s.creator", CreatorSeat);
			// The writer is concatenated through its ToString, so the session lines come before
			// the game's own lines in one block of text.
			return writer + (Is101 ? YuzBir.Export() : Standard.Export());
		}

		/// <summary>
		/// When a key is missing, Version falls back to 1, the admin seats to -1 and every other
		/// field to 0 or false.
		/// </summary>
		public static OkeyOnlineSession Import(string text, int seed)
		{
			var reader = new OkeyStateReader(text);
			var session = new OkeyOnlineSession
			{
				Variant = (OkeyVariant)reader.Int("s.variant"),
				Version = reader.Int("s.version", 1),
				EndVotes = reader.Int("s.votes"),
				Cancelled = reader.Bool("s.cancelled"),
				BotSeats = reader.Int("s.bots"),
				BotDeclined = reader.Int("s.botno"),
				OwnerSeat = reader.Int("s.owner", -1),
				CreatorSeat = reader.Int("s.creator", -1)
			};
			if (session.Is101) session.YuzBir = Okey101Game.Import(text, seed);
			else session.Standard = OkeyGame.Import(text, seed);
			return session;
		}

		// Applies one player action for a seat. Returns an empty string on success,
		// otherwise an error code; game actions are only accepted from the seat on turn.
		public string Apply(int seat, string action, int tile, string groups, int meldIndex)
		{
			// The seat check comes first because every branch below shifts by the seat.
			if (seat < 0 || seat >= SeatCount) return "InvalidSeat";
			if (Cancelled) return "Cancelled";
			// Vote actions are accepted from any seat, even after the hand is over, and are not
			// limited to the seat on turn.
			if (action == "endvote")
			{
				// Toggles this seat's vote, so a second vote withdraws it. For example, 0b0011
				// plus seat 2 gives 0b0111, which is three votes and cancels the session.
				EndVotes ^= 1 << seat;
				if (BitCount(EndVotes) >= VotesToEnd) Cancelled = true;
				Version++;
				return "";
			}
			if (action == "rejectvote")
			{
				EndVotes = 0;
				Version++;
				return "";
			}
			if (action == "next")
			{
				// The tile argument carries the hand number the client saw. A request naming any
				// other hand does nothing but still reports success, which keeps a repeated
				// request from starting a further hand once HandNumber has moved on.
				if (tile != HandNumber) return "";
				if (!HandOver || MatchOver) return "NotAllowedNow";
				if (Is101) YuzBir.StartHand(); else Standard.StartHand();
				Version++;
				return "";
			}
			if (HandOver) return "HandOver";
			if (seat != Current) return "NotYourTurn";
			string error = Is101 ? Apply101(action, tile, groups, meldIndex) : ApplyStandard(action, tile);
			// Version moves only when the game accepted the action.
			if (error.Length == 0) Version++;
			return error;
		}

		private string ApplyStandard(string action, int tile)
		{
			OkeyGame game = Standard;
			if (action == "draw") return game.DrawFromPile() >= 0 ? "" : "NotAllowedNow";
			if (action == "take") return game.TakeDiscard() >= 0 ? "" : "NotAllowedNow";
			if (action == "discard") return game.Discard(tile) ? "" : "NotAllowedNow";
			if (action == "finish") return game.Finish(tile) ? "" : "CannotFinish";
			return "UnknownAction";
		}

		private string Apply101(string action, int tile, string groups, int meldIndex)
		{
			Okey101Game game = YuzBir;
			if (action == "draw") return game.DrawFromPile() >= 0 ? "" : "NotAllowedNow";
			if (action == "take") return game.TakeDiscard() >= 0 ? "" : "NotAllowedNow";
			if (action == "return") return game.ReturnTakenDiscard() >= 0 ? "" : "NotAllowedNow";
			if (action == "discard") return Code(game.Discard(tile));
			if (action == "melds") return Code(game.LayMelds(ParseGroups(groups), false));
			if (action == "pairs") return Code(game.LayMelds(ParseGroups(groups), true));
			if (action == "layoff") return Code(game.LayOff(tile, meldIndex));
			if (action == "takeokey") return Code(game.TakeOkey(tile, meldIndex));
			return "UnknownAction";
		}

		/// <summary>
		/// Maps the game's error enum to the empty success string or to the enum's name, which
		/// becomes the returned error code.
		/// </summary>
		private static string Code(Okey101Error error) { return error == Okey101Error.None ? "" : error.ToString(); }

		/// <summary>
		/// Groups are separated by '|' and tiles by ','. For example, "1,2,3|4,x|" gives
		/// [[1,2,3],[4]]; unparseable tiles are skipped and empty groups are dropped.
		/// </summary>
		public static List<List<int>> ParseGroups(string groups)
		{
			var result = new List<List<int>>();
			if (string.IsNullOrEmpty(groups)) return result;
			foreach (string item in groups.Split('|'))
			{
				List<int> tiles = OkeyStateReader.ParseList(item);
				if (tiles.Count > 0) result.Add(tiles);
			}
			return result;
		}

		/// <summary>
		/// Produces the text ParseGroups reads back. An empty inner list leaves an empty segment,
		/// which ParseGroups then drops.
		/// </summary>
		public static string FormatGroups(List<List<int>> groups)
		{
			var text = new StringBuilder();
			foreach (List<int> tiles in groups)
			{
				if (text.Length > 0) text.Append('|');
				text.Append(OkeyStateWriter.Join(tiles));
			}
			return text.ToString();
		}

		/// <summary>
		/// Counts set bits by shifting right; for example, 0b1011 gives 3.
		/// </summary>
		private static int BitCount(int value)
		{
			int count = 0;
			for (; value != 0; value >>= 1) count += value & 1;
			return count;
		}

		/// <summary>
		/// Defaults to a seated player's view rather than a spectator's.
		/// </summary>
		public string BuildViewJson(int seat, string extraJson) { return BuildViewJson(seat, extraJson, false); }

		// Builds the JSON view of the session for one seat. Spectators get no hand, and
		// other players' hands are only revealed once the hand is over.
		public string BuildViewJson(int seat, string extraJson, bool spectator)
		{
			// Every Field call appends a trailing comma. The fixed "ok" member written last closes
			// the object cleanly, so any extraJson must be complete members with no trailing
			// comma.
			var json = new StringBuilder(2048);
			json.Append('{');
			Field(json, "variant", (int)Variant);
			Field(json, "version", Version); Field(json, "seat", seat); Field(json, "spectator", spectator);
			Field(json, "cancelled", Cancelled); Field(json, "matchOver", MatchOver); Field(json, "matchWinner", MatchWinner);
			var votes = new List<int>();
			for (int i = 0; i < SeatCount; i++)
				if ((EndVotes & (1 << i)) != 0) votes.Add(i);
			Field(json, "endVotes", votes);
			var bots = new List<int>();
			for (int i = 0; i < SeatCount; i++)
				if (IsBot(i)) bots.Add(i);
			Field(json, "bots", bots);

			var hands = Is101 ? YuzBir.Hands : Standard.Hands;
			var discards = Is101 ? YuzBir.Discards : Standard.Discards;
			var pile = Is101 ? YuzBir.DrawPile : Standard.DrawPile;
			bool handOver = HandOver;
			Field(json, "handNumber", HandNumber);
			Field(json, "handCount", Is101 ? YuzBir.HandCount : 0);
			Field(json, "current", Current);
			Field(json, "phase", Is101 ? (int)YuzBir.Phase : (int)Standard.Phase);
			Field(json, "handOver", handOver);
			Field(json, "winner", Is101 ? YuzBir.Winner : Standard.Winner);
			Field(json, "indicator", Is101 ? YuzBir.IndicatorTile : Standard.IndicatorTile);
			Field(json, "okeyKind", Is101 ? YuzBir.OkeyKind : Standard.OkeyKind);
			Field(json, "dealer", Is101 ? YuzBir.Dealer : Standard.Dealer);
			Field(json, "pileCount", pile.Count);
			// A non-spectator's seat must be in 0..3 because it indexes hands directly.
			Field(json, "hand", spectator ? (IList<int>)new List<int>() : hands[seat]);
			int[] counts = new int[SeatCount];
			for (int i = 0; i < SeatCount; i++) counts[i] = hands[i].Count;
			Field(json, "handCounts", counts);
			Field(json, "scores", Scores);
			TileLists(json, "discards", discards, true);
			// Both lists always have one entry per seat. Hands stay empty until the hand is over,
			// so the array shape never changes.
			TileLists(json, "reveal", hands, handOver);

			if (Is101)
			{
				Okey101Game game = YuzBir;
				// Both branches emit the same set of keys, filling fields that do not apply to a
				// variant with neutral values. This lets a client read either variant the same
				// way.
				Field(json, "result", 0); Field(json, "finishTile", -1); Field(json, "showers", new int[0]);
				Field(json, "multiplier", game.Multiplier);
				// The tile taken from the discards is shown only to the seat on turn.
				Field(json, "takenDiscard", spectator || seat != game.Current ? -1 : game.TakenDiscard);
				Field(json, "lastDiscardPenalty", game.LastDiscardPenalty);
				Field(json, "finishedWithOkey", game.FinishedWithOkey); Field(json, "openedThisTurn", game.OpenedThisTurn);
				Field(json, "handScores", game.HandScores); Field(json, "penalties", game.Penalties);
				int[] opened = new int[SeatCount];
				for (int i = 0; i < SeatCount; i++) opened[i] = (int)game.Opened[i];
				Field(json, "opened", opened);
				json.Append("\"melds\":[");
				for (int i = 0; i < game.Melds.Count; i++)
				{
					OkeyTableMeld meld = game.Melds[i];
					if (i > 0) json.Append(',');
					json.Append('{');
					Field(json, "kind", (int)meld.Kind); Field(json, "owner", meld.Owner); Field(json, "color", meld.Color);
					Field(json, "start", meld.Start); Field(json, "number", meld.Number); Field(json, "points", meld.Points);
					// A meld's object ends with its tiles array, so its closing brace carries no
					// comma; the comma goes before the next meld instead.
					json.Append("\"tiles\":[").Append(OkeyStateWriter.Join(meld.Tiles)).Append("]}");
				}
				json.Append("],");
			}
			else
			{
				OkeyGame game = Standard;
				Field(json, "result", (int)game.Result); Field(json, "finishTile", game.FinishTile);
				Field(json, "showers", game.IndicatorShowers); Field(json, "multiplier", 1);
				Field(json, "takenDiscard", -1); Field(json, "lastDiscardPenalty", 0);
				Field(json, "finishedWithOkey", false); Field(json, "openedThisTurn", false);
				Field(json, "handScores", new int[SeatCount]); Field(json, "penalties", new int[SeatCount]);
				Field(json, "opened", new int[SeatCount]); json.Append("\"melds\":[],");
			}

			// Inserted just before the final member so that member can end the object.
			if (!string.IsNullOrEmpty(extraJson)) json.Append(extraJson).Append(',');
			json.Append("\"ok\":true}");
			return json.ToString();
		}
		private static void Field(StringBuilder json, string name, int value)
		{
			// The invariant culture keeps numbers in plain ASCII digits whatever the machine
			// locale is.
			json.Append('"').Append(name).Append("\":")
				.Append(value.ToString(CultureInfo.InvariantCulture)).Append(',');
		}

		private static void Field(StringBuilder json, string name, bool value)
		{
			json.Append('"').Append(name).Append("\":")
				.Append(value ? "true" : "false").Append(',');
		}

		private static void Field(StringBuilder json, string name, IEnumerable<int> values)
		{
			json.Append('"').Append(name).Append("\":[")
				.Append(OkeyStateWriter.Join(values)).Append("],");
		}

		private static void TileLists(StringBuilder json, string name,
			List<int>[] lists, bool include)
		{
			json.Append('"').Append(name).Append("\":[");
			for (int i = 0; i < lists.Length; i++)
			{
				if (i > 0) json.Append(',');
				json.Append("{\"tiles\":[");
				// When include is false, the entry is written as an empty tiles array instead of
				// being left out.
				if (include) json.Append(OkeyStateWriter.Join(lists[i]));
				json.Append("]}");
			}
			json.Append("],");
		}
	}

	// Line-based key=value text state; lists are comma separated and booleans are 1 or 0.
	public sealed class OkeyStateWriter
	{
		private readonly StringBuilder text = new StringBuilder();
		public void Put(string key, int value)
		{
			// Writes one key=value line per call. A key must not contain '=' and a value must not
			// contain '\n', or the reader will split them differently.
			text.Append(key).Append('=').Append(value.ToString(CultureInfo.InvariantCulture)).Append('\n');
		}
		public void Put(string key, bool value) { Put(key, value ? 1 : 0); }
		public void Put(string key, string value) { text.Append(key).Append('=').Append(value).Append('\n'); }
		public void Put(string key, IEnumerable<int> values) { Put(key, Join(values)); }
		/// <summary>
		/// Returns an empty string for an empty sequence.
		/// </summary>
		public static string Join(IEnumerable<int> values)
		{
			var text = new StringBuilder();
			foreach (int value in values)
			{
				if (text.Length > 0) text.Append(',');
				text.Append(value.ToString(CultureInfo.InvariantCulture));
			}
			return text.ToString();
		}
		public override string ToString() { return text.ToString(); }
	}

	public sealed class OkeyStateReader
	{
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();
		public OkeyStateReader(string text)
		{
			// Null text is read as empty, and trailing '\r' is trimmed so CRLF input also works. A
			// line is split at its first '='; for example, "a=1=2" gives key "a" and value "1=2".
			foreach (string line in (text ?? "").Split('\n'))
			{
				int equals = line.IndexOf('=');
				// A line with no '=' or starting with '=' is ignored, and a later duplicate key
				// overwrites an earlier one.
				if (equals > 0) values[line.Substring(0, equals)] = line.Substring(equals + 1).TrimEnd('\r');
			}
		}
		public bool Has(string key) { return values.ContainsKey(key); }
		public string Text(string key) { string value; return values.TryGetValue(key, out value) ? value : ""; }
		/// <summary>
		/// A missing key or a value that is not an integer both yield the fallback.
		/// </summary>
		public int Int(string key, int fallback = 0)
		{
			string value; int result;
			return values.TryGetValue(key, out value)
				&& int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result)
					? result : fallback;
		}
		/// <summary>
		/// A missing key reads as false.
		/// </summary>
		public bool Bool(string key) { return Int(key) != 0; }
		public List<int> List(string key) { return ParseList(Text(key)); }
		/// <summary>
		/// Items that do not parse are skipped; for example, "3,x,5" gives [3,5].
		/// </summary>
		public static List<int> ParseList(string text)
		{
			var result = new List<int>();
			if (string.IsNullOrEmpty(text)) return result;
			foreach (string item in text.Split(','))
			{
				int tile; if (int.TryParse(item, NumberStyles.Integer,
					CultureInfo.InvariantCulture, out tile)) result.Add(tile);
			}
			return result;
		}
	}
}
