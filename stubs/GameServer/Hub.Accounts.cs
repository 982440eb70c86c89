// Stand-in for the game server's hub core: which player and device each SignalR connection belongs to.
// RegisterPlayerForDevice ties a connection to a signed-in player; a second device is refused while the
// player's match is managed from a device still connected (the texts ServerConnection matches).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace GameServer
{
    public sealed partial class ServerState
    {
        public const string OtherDeviceError = "Bu hesap devam eden maçı başka bir cihazdan yönetiyor.";
        public const string SessionError = "Hesap oturumu doğrulanamadı, lütfen yeniden giriş yapın.";

        readonly Dictionary<string, (Guid player, string device)> playerConnections = new Dictionary<string, (Guid, string)>();

        /// <summary>Set by the match areas: whether the player has a match in progress (tied to its device).</summary>
        public Func<Guid, bool> HasActiveMatch = _ => false;

        /// <summary>Raised (under Gate) when a registered connection closes: player, connection id, whether it was the player's last one.</summary>
        public event Action<Guid, string, bool> PlayerConnectionClosed;

        /// <summary>The live hub connections registered for a player (to send to that player).</summary>
        public IReadOnlyList<string> ConnectionsOf(Guid playerId)
        {
            lock (Gate)
                return playerConnections.Where(c => c.Value.player == playerId).Select(c => c.Key).ToList();
        }

        public bool TryGetPlayerOfConnection(string connectionId, out Guid playerId)
        {
            lock (Gate)
            {
                bool found = playerConnections.TryGetValue(connectionId, out var entry);
                playerId = found ? entry.player : Guid.Empty;
                return found;
            }
        }

        public bool IsOnline(Guid playerId) => ConnectionsOf(playerId).Count > 0;

        internal void RegisterConnection(string connectionId, Guid playerId, string sessionToken, string deviceId)
        {
            lock (Gate)
            {
                if (!IsValidSession(playerId, sessionToken)) throw new HubException(SessionError);
                bool otherDeviceOnline = playerConnections.Any(c => c.Key != connectionId && c.Value.player == playerId && c.Value.device != deviceId);
                if (otherDeviceOnline && HasActiveMatch(playerId)) throw new HubException(OtherDeviceError);
                // A connection re-registered for another player (account switched) leaves the old one.
                if (playerConnections.TryGetValue(connectionId, out var old) && old.player != playerId) ForgetConnection(connectionId);
                playerConnections[connectionId] = (playerId, deviceId ?? "");
            }
        }

        internal void ForgetConnection(string connectionId)
        {
            lock (Gate)
            {
                if (!playerConnections.Remove(connectionId, out var entry)) return;
                PlayerConnectionClosed?.Invoke(entry.player, connectionId, !playerConnections.Values.Any(c => c.player == entry.player));
            }
        }
    }

    public sealed partial class GameHub
    {
        public Task RegisterPlayerForDevice(Guid playerId, string sessionToken, string deviceId)
        {
            state.RegisterConnection(Context.ConnectionId, playerId, sessionToken, deviceId);
            return Task.CompletedTask;
        }

        public override Task OnDisconnectedAsync(Exception exception)
        {
            state.ForgetConnection(Context.ConnectionId);
            return base.OnDisconnectedAsync(exception);
        }
    }
}
