/*
 * Keeps a last-in-first-out history of game and board snapshots so moves can be undone.
 * SaveBeforeMove captures state from GameController and BoardSetup before a move, and UndoLastMove
 * restores the newest snapshot to both. When a server connection exists, the restored state is
 * also sent as JSON.
 */
using System.Collections.Generic;
using UnityEngine;

public class GameHistoryManager : MonoBehaviour
{
    public static GameHistoryManager Instance;

    /// <summary>
    /// The top entry is the state from before the latest saved move, so repeated undos step back in
    /// reverse move order.
    /// </summary>
    private Stack<GameSnapshot> undoStack = new Stack<GameSnapshot>();

    private void Awake()
    {
        Instance = this;
    }

    public void SaveBeforeMove()
    {
        GameSnapshot snapshot = new GameSnapshot();

        GameController.Instance.WriteToSnapshot(snapshot);
        BoardSetup.Instance.WriteToSnapshot(snapshot);

        undoStack.Push(snapshot);

        Debug.Log("Hamle öncesi kayıt alındı. Undo sayısı: " + undoStack.Count);
    }

    public void UndoLastMove()
    {
        if (undoStack.Count == 0)
        {
            Debug.Log("Bu turda geri alınacak hamle yok.");
            return;
        }

        // Popping removes the snapshot, so an undone move cannot be restored from this stack.
        GameSnapshot snapshot = undoStack.Pop();

        GameController.Instance.LoadFromSnapshot(snapshot);
        // The board is restored through the same method used for remote board state.
        BoardSetup.Instance.ApplyRemoteBoardState(snapshot);

        // Without a connection instance the undo stays local.
        if (ServerConnection.Instance != null)
        {
            string snapshotJson = JsonUtility.ToJson(snapshot);
            ServerConnection.Instance.SendLiveBoardState(snapshotJson);
        }

        Debug.Log("Hamle animasyonlu geri alındı. Kalan undo: " + undoStack.Count);
    }

    public void ClearHistory()
    {
        undoStack.Clear();
        Debug.Log("Undo geçmişi temizlendi.");
    }

    public bool CanUndo()
    {
        return undoStack.Count > 0;
    }
}
