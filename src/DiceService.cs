using UnityEngine;

public static class DiceService
{
    public static int RollSingle()
    {
        // The upper bound is exclusive for ints, so this returns 1 to 6.
        return Random.Range(1, 7);
    }

    public static (int, int) RollPair()
    {
        int first = RollSingle();
        int second = RollSingle();

        return (first, second);
    }
}
