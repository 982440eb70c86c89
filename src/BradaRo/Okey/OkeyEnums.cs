/*
 * Okey enums for meld kinds, hand-ending results and the draw or discard turn phase.
 */
namespace BradaRo.Okey
{
	public enum OkeyMeldKind
	{
		Set,
		Run,
		Pair
	}

	public enum OkeyHandResult
	{
		None,
		Normal,
		OkeyDiscard,
		Pairs,
		NoTilesLeft,
		PairsOkey
	}

	public enum OkeyTurnPhase
	{
		Draw,
		Discard
	}
}
