// Stand-in for the game server's account service (api/auth/*) and push device registry (api/push-devices/*):
// guest sessions, e-mail registration and sign-in with 6-digit codes, logout and account deletion, all in memory.
// A code that a real server would e-mail is written to the console (and kept as the last mail sent to that address).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GameServer
{
    public sealed class Account
    {
        public Guid Id;
        public string Email = "";
        public string DisplayName = "";
        public bool Guest;
        public string GuestId = "";
    }

    public sealed class AccountSession
    {
        public string Token;
        public Guid PlayerId;
        public string DeviceId;
        public DateTime ExpiresAt;
    }

    public sealed class PushDevice
    {
        public Guid PlayerId;
        public string DeviceId;
        public string Platform;
        public string Token;
        public bool NotificationsEnabled;
    }

    sealed class PendingCode
    {
        public string Code;
        public DateTime ExpiresAt;
        public string DisplayName;
        public Guid UpgradePlayerId;
    }

    public sealed partial class ServerState
    {
        static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
        static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

        public readonly Dictionary<Guid, Account> Accounts = new Dictionary<Guid, Account>();
        /// <summary>Sessions by token.</summary>
        public readonly Dictionary<string, AccountSession> Sessions = new Dictionary<string, AccountSession>();
        /// <summary>Push devices by (player, device id).</summary>
        public readonly Dictionary<(Guid, string), PushDevice> PushDevices = new Dictionary<(Guid, string), PushDevice>();
        internal readonly Dictionary<string, PendingCode> PendingRegistrations = new Dictionary<string, PendingCode>();
        internal readonly Dictionary<string, PendingCode> LoginCodes = new Dictionary<string, PendingCode>();
        internal readonly Dictionary<Guid, PendingCode> DeletionCodes = new Dictionary<Guid, PendingCode>();
        readonly Dictionary<string, string> mailbox = new Dictionary<string, string>();

        /// <summary>Raised (under Gate) when an account is deleted, so other areas can drop what the player held.</summary>
        public event Action<Guid> AccountDeleted;

        /// <summary>True when the token is a live session of that player.</summary>
        public bool IsValidSession(Guid playerId, string token)
        {
            lock (Gate)
                return token != null && Sessions.TryGetValue(token, out var s) && s.PlayerId == playerId && s.ExpiresAt > DateTime.UtcNow;
        }

        public string DisplayNameOf(Guid playerId)
        {
            lock (Gate)
                return Accounts.TryGetValue(playerId, out var a) ? a.DisplayName : "";
        }

        /// <summary>The last code "e-mailed" to an address (what the console shows).</summary>
        public string LastMailTo(string email)
        {
            lock (Gate)
                return mailbox.TryGetValue(Normalize(email), out var code) ? code : null;
        }

        static string Normalize(string email) => (email ?? "").Trim().ToLowerInvariant();

        internal PendingCode SendCode(string email, string purpose)
        {
            var code = new PendingCode { Code = RandomNumberGenerator.GetInt32(0, 1000000).ToString("D6"), ExpiresAt = DateTime.UtcNow + CodeLifetime };
            mailbox[Normalize(email)] = code.Code;
            Console.WriteLine($"[accounts] {purpose} code for {email}: {code.Code}");
            return code;
        }

        internal AccountSession OpenSession(Guid playerId, string deviceId)
        {
            var session = new AccountSession
            {
                Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                PlayerId = playerId,
                DeviceId = deviceId ?? "",
                ExpiresAt = DateTime.UtcNow + SessionLifetime
            };
            Sessions[session.Token] = session;
            return session;
        }

        internal Account FindByEmail(string email)
        {
            string normalized = Normalize(email);
            return Accounts.Values.FirstOrDefault(a => !a.Guest && a.Email == normalized);
        }

        internal void DeleteAccount(Guid playerId)
        {
            Accounts.Remove(playerId);
            foreach (var token in Sessions.Where(p => p.Value.PlayerId == playerId).Select(p => p.Key).ToList()) Sessions.Remove(token);
            foreach (var key in PushDevices.Keys.Where(k => k.Item1 == playerId).ToList()) PushDevices.Remove(key);
            DeletionCodes.Remove(playerId);
            AccountDeleted?.Invoke(playerId);
        }
    }

    public static partial class Endpoints
    {
        static partial void MapAccounts(WebApplication app) => AccountEndpoints.Map(app);
    }

    static class AccountEndpoints
    {
        record GuestRequest(string guestId, string deviceId, string deviceName);
        record RegisterRequest(string email, string displayName, string upgradePlayerId, string upgradeSessionToken, string deviceId, string deviceName);
        record VerifyRequest(string email, string code, string deviceId, string deviceName);
        record EmailRequest(string email);
        record ActionRequest(string playerId, string sessionToken, string code);
        record PushUnregisterRequest(string playerId, string sessionToken, string deviceId);
        record PushRegisterRequest(string playerId, string sessionToken, string deviceId, string platform, string token, bool notificationsEnabled);

        internal static IResult Error(int status, string message) => Results.Json(new { message }, statusCode: status);

        static object AuthResponse(Account account, AccountSession session) => new
        {
            playerId = account.Id.ToString(),
            email = account.Email,
            displayName = account.DisplayName,
            sessionToken = session.Token,
            sessionExpiresAt = session.ExpiresAt.ToString("o")
        };

        /// <summary>Checks a pending code; null when it matches, else the refusal.</summary>
        static IResult CheckCode(PendingCode pending, string code)
        {
            if (pending == null) return Error(404, "Bekleyen doğrulama bulunamadı. Yeni kod isteyin.");
            if (pending.ExpiresAt <= DateTime.UtcNow) return Error(400, "Kodun süresi doldu. Yeni kod isteyin.");
            if (!string.Equals(pending.Code, (code ?? "").Trim(), StringComparison.Ordinal)) return Error(400, "Doğrulama kodu hatalı.");
            return null;
        }

        static bool TrySession(ServerState s, string playerId, string token, out Guid id)
            => Guid.TryParse(playerId, out id) && s.IsValidSession(id, token);

        public static void Map(WebApplication app)
        {
            const string auth = "/api/auth/";

            app.MapPost(auth + "guest", (GuestRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    string guestId = (req.guestId ?? "").Trim();
                    // The same install gets its guest profile back while it is still a guest.
                    var account = guestId.Length == 0 ? null : s.Accounts.Values.FirstOrDefault(a => a.Guest && a.GuestId == guestId);
                    if (account == null)
                    {
                        account = new Account { Id = Guid.NewGuid(), Guest = true, GuestId = guestId };
                        account.DisplayName = "Misafir" + RandomNumberGenerator.GetInt32(1000, 10000);
                        s.Accounts[account.Id] = account;
                    }
                    return Results.Json(AuthResponse(account, s.OpenSession(account.Id, req.deviceId)));
                }
            });

            app.MapPost(auth + "register", (RegisterRequest req, ServerState s) =>
            {
                string email = (req.email ?? "").Trim().ToLowerInvariant();
                string name = (req.displayName ?? "").Trim();
                if (email.Length == 0 || !email.Contains('@')) return Error(400, "Geçerli bir e-posta adresi girin.");
                if (name.Length == 0) return Error(400, "Oyuncu adı gerekli.");
                lock (s.Gate)
                {
                    if (s.FindByEmail(email) != null) return Error(409, "Bu e-posta adresiyle kayıtlı bir hesap var. Giriş yapın.");
                    // A guest claims its own profile only with its live session.
                    Guid upgrade = Guid.Empty;
                    if (Guid.TryParse(req.upgradePlayerId, out var guestId) && s.IsValidSession(guestId, req.upgradeSessionToken)
                        && s.Accounts.TryGetValue(guestId, out var guest) && guest.Guest)
                        upgrade = guestId;
                    var pending = s.SendCode(email, "registration");
                    pending.DisplayName = name;
                    pending.UpgradePlayerId = upgrade;
                    s.PendingRegistrations[email] = pending;
                    return Results.Json(new { email, message = "Doğrulama kodu gönderildi." });
                }
            });

            app.MapPost(auth + "resend-registration-code", (EmailRequest req, ServerState s) =>
            {
                string email = (req.email ?? "").Trim().ToLowerInvariant();
                lock (s.Gate)
                {
                    if (!s.PendingRegistrations.TryGetValue(email, out var old)) return Error(404, "Bekleyen kayıt bulunamadı. Yeniden kayıt olun.");
                    var pending = s.SendCode(email, "registration");
                    pending.DisplayName = old.DisplayName;
                    pending.UpgradePlayerId = old.UpgradePlayerId;
                    s.PendingRegistrations[email] = pending;
                    return Results.Json(new { message = "Yeni kod gönderildi." });
                }
            });

            app.MapPost(auth + "verify-registration", (VerifyRequest req, ServerState s) =>
            {
                string email = (req.email ?? "").Trim().ToLowerInvariant();
                lock (s.Gate)
                {
                    s.PendingRegistrations.TryGetValue(email, out var pending);
                    var refused = CheckCode(pending, req.code);
                    if (refused != null) return refused;
                    if (s.FindByEmail(email) != null) return Error(409, "Bu e-posta adresiyle kayıtlı bir hesap var. Giriş yapın.");
                    s.PendingRegistrations.Remove(email);
                    // An upgraded guest keeps its player id (and so its games and groups).
                    if (pending.UpgradePlayerId == Guid.Empty || !s.Accounts.TryGetValue(pending.UpgradePlayerId, out var account))
                    {
                        account = new Account { Id = Guid.NewGuid() };
                        s.Accounts[account.Id] = account;
                    }
                    account.Guest = false;
                    account.Email = email;
                    account.DisplayName = pending.DisplayName;
                    return Results.Json(AuthResponse(account, s.OpenSession(account.Id, req.deviceId)));
                }
            });

            app.MapPost(auth + "request-login-code", (EmailRequest req, ServerState s) =>
            {
                string email = (req.email ?? "").Trim().ToLowerInvariant();
                lock (s.Gate)
                {
                    if (s.FindByEmail(email) == null) return Error(404, "Bu e-posta adresiyle kayıtlı hesap bulunamadı.");
                    s.LoginCodes[email] = s.SendCode(email, "login");
                    return Results.Json(new { email, message = "Giriş kodu gönderildi." });
                }
            });

            app.MapPost(auth + "verify-login", (VerifyRequest req, ServerState s) =>
            {
                string email = (req.email ?? "").Trim().ToLowerInvariant();
                lock (s.Gate)
                {
                    s.LoginCodes.TryGetValue(email, out var pending);
                    var refused = CheckCode(pending, req.code);
                    if (refused != null) return refused;
                    var account = s.FindByEmail(email);
                    if (account == null) return Error(404, "Bu e-posta adresiyle kayıtlı hesap bulunamadı.");
                    s.LoginCodes.Remove(email);
                    return Results.Json(AuthResponse(account, s.OpenSession(account.Id, req.deviceId)));
                }
            });

            app.MapPost(auth + "logout", (ActionRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (!TrySession(s, req.playerId, req.sessionToken, out _)) return Error(401, "Oturum zaten kapalı.");
                    s.Sessions.Remove(req.sessionToken);
                    return Results.Json(new { message = "Oturum kapatıldı." });
                }
            });

            app.MapPost(auth + "request-account-deletion", (ActionRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (!TrySession(s, req.playerId, req.sessionToken, out var id)) return Error(401, "Oturum doğrulanamadı. Lütfen yeniden giriş yapın.");
                    var account = s.Accounts[id];
                    if (account.Guest || account.Email.Length == 0) return Error(400, "Misafir hesabı için e-posta doğrulaması yapılamaz.");
                    s.DeletionCodes[id] = s.SendCode(account.Email, "account deletion");
                    return Results.Json(new { email = account.Email, message = "Kod e-posta adresinize gönderildi." });
                }
            });

            app.MapPost(auth + "confirm-account-deletion", (ActionRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (!TrySession(s, req.playerId, req.sessionToken, out var id)) return Error(401, "Oturum doğrulanamadı. Lütfen yeniden giriş yapın.");
                    s.DeletionCodes.TryGetValue(id, out var pending);
                    var refused = CheckCode(pending, req.code);
                    if (refused != null) return refused;
                    s.DeleteAccount(id);
                    return Results.Json(new { message = "Hesabınız silindi." });
                }
            });

            app.MapPost("/api/push-devices/register", (PushRegisterRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (!TrySession(s, req.playerId, req.sessionToken, out var id)) return Error(401, "Oturum doğrulanamadı.");
                    if (string.IsNullOrWhiteSpace(req.deviceId) || string.IsNullOrWhiteSpace(req.token)) return Error(400, "Cihaz bilgisi eksik.");
                    s.PushDevices[(id, req.deviceId)] = new PushDevice
                    {
                        PlayerId = id, DeviceId = req.deviceId, Platform = req.platform, Token = req.token, NotificationsEnabled = req.notificationsEnabled
                    };
                    // The icon shows what the groups list counts for the player; the open challenges of their groups come along.
                    var mine = s.GroupsOf(id.ToString("D"));
                    return Results.Json(new { success = true, badgeCount = mine.totalNotificationCount,
                        activeChallengeIds = mine.groups.SelectMany(g => s.OpenChallenges(g.id)).Select(c => c.Id).ToArray() });
                }
            });

            app.MapPost("/api/push-devices/unregister", (PushUnregisterRequest req, ServerState s) =>
            {
                lock (s.Gate)
                {
                    if (!TrySession(s, req.playerId, req.sessionToken, out var id)) return Error(401, "Oturum doğrulanamadı.");
                    s.PushDevices.Remove((id, req.deviceId ?? ""));
                    return Results.Json(new { success = true });
                }
            });
        }
    }
}
