/*
 * Enums for the standard and 101 Okey variants, the 101 opening kinds, and 101 error codes.
 */
namespace BradaRo.Okey
{
	public enum OkeyVariant
	{
		Standard,
		YuzBir
	}
	public enum Okey101Open
	{
		None,
		Melds,
		Pairs
	}

	public enum Okey101Error
	{
		None,
		NotAllowedNow,
		InvalidMeld,
		NotEnoughPoints,
		NotEnoughPairs,
		MustKeepOneTile,
		WrongOpenType,
		NotOpened,
		DoesNotFit,
		MustUseTakenTile,
		NoPairOpener,
		LayOffLimit
	}
}
