/*
 * Data shapes for the online King match: one large snapshot of a match for a single seat or
 * spectator, the card, trick, penalty and deal-history records it nests, and the bodies for
 * choosing a contract, playing a card, voting to end a match and voting on a rematch. Every class
 * here has only public fields and is marked [Serializable], so Unity's serializer can fill it
 * field by field. No logic lives in this file.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace BradaRo.King
{
    [Serializable]
    public class KingInitialStateDto
    {
        public string matchId;
        public int dealNumber;
        public int playerSeat;
        public bool isSpectator;
        public int firstPlayerSeat;
        public int selectorSeat;
        public bool isComplete;
        public int winnerSeat;
        public bool isDraw;
        public string[] rematchYesPlayerIds;
        public string[] rematchNoPlayerIds;
        public string rematchMatchId;
        public bool isCancelled;
        public string cancellationReason;
        public KingAbsentPlayerDto[] disconnectedPlayers;
        public KingAbsentPlayerDto[] exitedPlayers;
        public int redealCount;
        public string redealReason;
        public string redealNoticeUntil;
        public int endVoteCount;
        public string[] endVoterPlayerIds;
        public bool[] availableContracts;
        public OnlineMatchParticipantDto[] participants;
        public KingCardDto[] hand;
        public KingCardDto[] legalCards;
        public KingTableCardDto[] currentTrick;
        public KingTableCardDto[] completedTrick;
        public int completedTrickWinnerSeat;
        public string showCompletedTrickUntil;
        public int currentPlayerSeat;
        public int[] scores;
        public bool isDealSummary;
        public string dealSummaryUntil;
        public int[] dealScores;
        public int[] dealTakenCounts;
        public KingCapturedPenaltyDto[] capturedPenalties;
        public KingDealHistoryDto[] dealHistory;
        public bool hasContractSelection;
        public KingContractSelectionDto contractSelection;
    }

    [Serializable]
    public class KingAbsentPlayerDto
    {
        public string playerId;
        public string displayName;
        public string warningStartedAt;
    }

    [Serializable]
    public class KingCapturedPenaltyDto
    {
        public int seatIndex;
        public int suit;
        public int rank;
    }

    [Serializable]
    public class KingCardDto
    {
        public int suit;
        public int rank;
    }

    [Serializable]
    public class KingTableCardDto
    {
        public int seatIndex;
        public int suit;
        public int rank;
    }

    [Serializable]
    public class KingDealHistoryDto
    {
        public int dealNumber;
        public int selectorSeat;
        public int contract;
        public int trumpSuit;
        public bool isComplete;
        public int[] scores;
    }

    [Serializable]
    public class KingContractSelectionDto
    {
        public int contract;
        public int trumpSuit;
        public string selectorPlayerId;
    }

    [Serializable]
    public class SelectKingContractRequestDto
    {
        public string playerId;
        public int contract;
        public int trumpSuit;
    }

    [Serializable]
    public class PlayKingCardRequestDto
    {
        public string playerId;
        public int suit;
        public int rank;
    }

    [Serializable]
    public class KingEndVoteRequestDto
    {
        public string playerId;
        public string reason;
    }

    [Serializable]
    public class KingEndVoteResponseDto
    {
        public int voteCount;
        public string[] voterPlayerIds;
        public bool matchCancelled;
    }

    [Serializable]
    public class KingRematchVoteRequestDto
    {
        public string playerId;
        public bool accept;
    }

    [Serializable]
    public class KingRematchVoteResponseDto
    {
        public int yesCount;
        public int noCount;
        public string rematchMatchId;
    }
}
