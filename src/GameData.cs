/*
 * Serializable data classes that capture one game moment: whose turn it is, the dice and which are
 * used, the bear-off counts, and each checker's place and stack position.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public class CheckerSaveData
{
    public string checkerId;
    public string location;
    public CheckerColor color;
    public int stackIndex;
    public int saveOrder;
}

[System.Serializable]
public class GameSnapshot
{
    public CheckerColor currentTurn;
    public int die1;
    public int die2;
    public bool die1Used;
    public bool die2Used;
    public bool isDouble;
    public int doubleMovesLeft;
    public bool waitingForConfirm;
    public int whiteBearOffCount;
    public int blackBearOffCount;
    /// <summary>
    /// Starts as an empty list, so a new snapshot has no checkers.
    /// </summary>
    public List<CheckerSaveData> checkers = new List<CheckerSaveData>();
}
