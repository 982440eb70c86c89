using System.Collections.Generic;

namespace BradaRo.Okey
{
	// Number+colour tile vocabulary shared by the standard and 101 variants: two copies of
	// each of 4 colours x 13 numbers, plus two false jokers.
	public static class OkeyTiles
	{
		public const int TileCount = 106;
		public const int NumberedTileCount = 104;
		public const int ColorCount = 4;
		public const int NumbersPerColor = 13;
		public const int FalseJokerKind = ColorCount * NumbersPerColor;

		public static bool IsFalseJoker(int tile) { return tile >= NumberedTileCount; }

		// Tile id: kind = tile / 2 for the two real copies; ids from 104 up are the
		// false jokers.
		public static int KindOf(int tile)
		{
			// The two copies of a kind are adjacent ids. For example, tiles 6 and 7 are both kind
			// 3.
			return IsFalseJoker(tile) ? FalseJokerKind : tile >> 1;
		}

		// Kind = color * 13 + number - 1.
		public static int ColorOfKind(int kind) { return kind / NumbersPerColor; }
		public static int NumberOfKind(int kind) { return kind % NumbersPerColor + 1; }
		public static int Kind(int color, int number) { return color * NumbersPerColor + (number - 1); }
		public static int OkeyKindFor(int indicatorKind)
		{
			int color = ColorOfKind(indicatorKind), number = NumberOfKind(indicatorKind);
			// The okey is the number after the indicator in the same colour, and 13 wraps around
			// to 1. For example, an indicator of kind 12 (colour 0, 13) gives kind 0.
			return Kind(color, number == NumbersPerColor ? 1 : number + 1);
		}
		public static bool IsWild(int tile, int okeyKind)
		{
			// A false joker is never wild. It stands in for the okey kind through EffectiveKind
			// instead.
			return !IsFalseJoker(tile) && KindOf(tile) == okeyKind;
		}

		// Real tile -> its own kind; false joker -> the okey kind it stands for.
		public static int EffectiveKind(int tile, int okeyKind)
		{
			return IsFalseJoker(tile) ? okeyKind : KindOf(tile);
		}

		public static string Describe(int tile)
		{
			if (IsFalseJoker(tile)) return "Sahte";
			int kind = KindOf(tile);
			string[] colours = {"Kırmızı", "Siyah", "Yeşil", "Sarı" };
			return colours[ColorOfKind(kind)] + " " + NumberOfKind(kind);
		}

		// Returns a full set shuffled with the caller's random source.
		public static List<int> CreateShuffledSet(System.Random random)
		{
			var tiles = new List<int>(TileCount);
			for (int tile = 0; tile < TileCount; tile++) tiles.Add(tile);
			// This is a Fisher–Yates shuffle. j ranges over 0..i, so every order is equally likely
			// for a uniform random source, and the same seed gives the same deal.
			for (int i = tiles.Count - 1; i > 0; i--)
			{
				int j = random.Next(i + 1);
				int swap = tiles[i]; tiles[i] = tiles[j]; tiles[j] = swap;
			}
			return tiles;
		}
	}
}
