/*
 * Enums for the King card game: suits, ranks, contracts and the phases of a match.
 */
using System.Runtime.CompilerServices;

namespace BradaRo.King
{
	public enum KingSuit
	{
		Clubs,
		Diamonds,
		Hearts,
		Spades
	}

	public enum KingRank
	{
		/// <summary>
		/// Starting at 2 makes each rank's number its card value, so Jack is 11 and Ace is 14.
		/// </summary>
		Two = 2,
		Three,
		Four,
		Five,
		Six,
		Seven,
		Eight,
		Nine,
		Ten,
		Jack,
		Queen,
		King,
		Ace
	}

	public enum KingContract
	{
		NoTricks,
		NoHearts,
		NoQueens,
		NoMen,
		LastTwo,
		Rifki,
		Trump
	}

	public enum KingMatchPhase
	{
		AwaitingContract,
		PlayingDeal,
		Complete
	}
}
