// Stand-in for Unity Services Core, Unity Authentication and Vivox (the Unity packages
// com.unity.services.core, .authentication and .vivox). Plain and in memory, no audio: initialisation,
// anonymous sign-in with a player id, Vivox login and channel join that ask the registered
// IVivoxTokenProvider for a token as the service does, participants reported through the added/removed
// events, mute calls that change state. Channel membership is shared by every client of a run: it is kept by the
// server stand-in (stubs/GameServer/VoiceChannels.cs, at GAME_SERVER_URL), where a client joins and leaves with
// the identity its login gives, and polls the members of its channels twice a second to report others coming and
// going. Only the members src calls, the service's own state readers and LogoutAsync that tests use, and
// VivoxStandIn (below), by which a test reads what the service was asked and sets a participant's speech.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions
    {
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();

        public InitializationOptions SetOption(string key, object value)
        {
            Values[key] = value;
            return this;
        }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }
        internal static InitializationOptions Options { get; private set; } = new InitializationOptions();

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            Options = options ?? new InitializationOptions();
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    using Unity.Services.Core;

    public class SignInOptions { }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new Service();

        private sealed class Service : IAuthenticationService
        {
            public bool IsSignedIn { get; private set; }
            public string PlayerId { get; private set; }

            public Task SignInAnonymouslyAsync(SignInOptions options = null)
            {
                if (UnityServices.State != ServicesInitializationState.Initialized)
                    throw new InvalidOperationException("Unity Services are not initialized.");
                // An anonymous player keeps its id for the whole run.
                PlayerId ??= Guid.NewGuid().ToString("N").Substring(0, 28);
                IsSignedIn = true;
                return Task.CompletedTask;
            }
        }
    }
}

namespace Unity.Services.Vivox
{
    using Unity.Services.Authentication;
    using Unity.Services.Core;

    public static class InitializationOptionsExtensions
    {
        public static InitializationOptions SetVivoxCredentials(this InitializationOptions options,
            string server, string domain, string issuer, string tokenKey = "")
        {
            return options.SetOption("com.unity.services.vivox.server", server)
                .SetOption("com.unity.services.vivox.domain", domain)
                .SetOption("com.unity.services.vivox.issuer", issuer)
                .SetOption("com.unity.services.vivox.token-key", tokenKey);
        }
    }

    public interface IVivoxTokenProvider
    {
        Task<string> GetTokenAsync(string issuer = null, TimeSpan? expiration = null, string targetUserUri = null,
            string action = null, string channelUri = null, string fromUserUri = null, string realm = null);
    }

    public enum ChatCapability { TextOnly, AudioOnly, TextAndAudio }

    public class LoginOptions { public string DisplayName { get; set; } }

    public class ChannelOptions { }

    public sealed class VivoxParticipant
    {
        internal VivoxParticipant(string channelName, string playerId, string displayName, bool isSelf)
        {
            ChannelName = channelName;
            PlayerId = playerId;
            DisplayName = displayName;
            IsSelf = isSelf;
        }

        public string ChannelName { get; }
        public string PlayerId { get; }
        public string DisplayName { get; }
        public bool IsSelf { get; }
        /// <summary>Whether this participant is muted for the local user only.</summary>
        public bool IsMuted { get; private set; }
        public bool SpeechDetected { get; internal set; }
        public double AudioEnergy { get; internal set; }

        public void MutePlayerLocally() => IsMuted = true;
        public void UnmutePlayerLocally() => IsMuted = false;
    }

    public interface IVivoxService
    {
        bool IsLoggedIn { get; }
        bool IsInputDeviceMuted { get; }
        bool IsOutputDeviceMuted { get; }
        ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
        event Action<VivoxParticipant> ParticipantAddedToChannel;
        event Action<VivoxParticipant> ParticipantRemovedFromChannel;
        void SetTokenProvider(IVivoxTokenProvider tokenProvider);
        Task InitializeAsync();
        Task LoginAsync(LoginOptions options = null);
        Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability, ChannelOptions channelOptions = null);
        Task LeaveChannelAsync(string channelName);
        Task LogoutAsync();
        void MuteInputDevice();
        void UnmuteInputDevice();
        void UnmuteOutputDevice();
    }

    public static class VivoxService
    {
        public static IVivoxService Instance => Service;
        internal static readonly VivoxServiceStandIn Service = new VivoxServiceStandIn();
    }

    internal sealed class VivoxServiceStandIn : IVivoxService
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        private IVivoxTokenProvider tokenProvider;
        private bool initialized;
        private bool polling;
        private string userUri;
        private string playerId;
        private string displayName;
        internal readonly Dictionary<string, List<VivoxParticipant>> Channels = new Dictionary<string, List<VivoxParticipant>>();
        internal readonly List<string> TokenActions = new List<string>();

        public bool IsLoggedIn { get; private set; }
        public bool IsInputDeviceMuted { get; private set; }
        public bool IsOutputDeviceMuted { get; private set; }

        public ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels =>
            new ReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>>(
                Channels.ToDictionary(pair => pair.Key, pair => pair.Value.AsReadOnly()));

        public event Action<VivoxParticipant> ParticipantAddedToChannel;
        public event Action<VivoxParticipant> ParticipantRemovedFromChannel;

        public void SetTokenProvider(IVivoxTokenProvider provider) => tokenProvider = provider;

        public Task InitializeAsync()
        {
            if (UnityServices.State != ServicesInitializationState.Initialized)
                throw new InvalidOperationException("Unity Services are not initialized.");
            initialized = true;
            return Task.CompletedTask;
        }

        public async Task LoginAsync(LoginOptions options = null)
        {
            if (!initialized || !AuthenticationService.Instance.IsSignedIn)
                throw new InvalidOperationException("Vivox is not initialized or the player is not signed in.");
            var uri = "sip:." + Option("issuer") + "." + AuthenticationService.Instance.PlayerId + ".@" + Option("domain");
            await RequestTokenAsync("login", null, uri);
            userUri = uri;
            playerId = AuthenticationService.Instance.PlayerId;
            displayName = options?.DisplayName ?? AuthenticationService.Instance.PlayerId;
            IsLoggedIn = true;
        }

        public async Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability, ChannelOptions channelOptions = null)
        {
            if (!IsLoggedIn)
                throw new InvalidOperationException("Vivox is not logged in.");
            await RequestTokenAsync("join", "sip:confctl-g-" + Option("issuer") + "." + channelName + "@" + Option("domain"), userUri);
            var members = await SendAsync(HttpMethod.Post, channelName, "/join");
            Channels.TryAdd(channelName, new List<VivoxParticipant>());
            Apply(channelName, members);
            if (!polling)
                Poll();
        }

        public Task LeaveChannelAsync(string channelName)
        {
            if (!Channels.Remove(channelName, out var members))
                return Task.CompletedTask;
            foreach (var member in members)
                ParticipantRemovedFromChannel?.Invoke(member);
            return SendAsync(HttpMethod.Post, channelName, "/leave");
        }

        public Task LogoutAsync()
        {
            var leaving = Channels.Keys.ToList().Select(LeaveChannelAsync).ToList();
            IsLoggedIn = false;
            return Task.WhenAll(leaving);
        }

        /// <summary>Reports the differences between this client's members of the channel and the server's.</summary>
        private void Apply(string channelName, JArray members)
        {
            if (!Channels.TryGetValue(channelName, out var known))
                return;
            var ids = members.Select(m => (string)m["playerId"]).ToList();
            foreach (var gone in known.Where(p => !ids.Contains(p.PlayerId)).ToList())
            {
                known.Remove(gone);
                ParticipantRemovedFromChannel?.Invoke(gone);
            }
            foreach (var member in members.Where(m => known.All(p => p.PlayerId != (string)m["playerId"])))
            {
                var participant = new VivoxParticipant(channelName, (string)member["playerId"], (string)member["displayName"],
                    (string)member["playerId"] == playerId);
                known.Add(participant);
                ParticipantAddedToChannel?.Invoke(participant);
            }
        }

        /// <summary>On the main thread while this client is in a channel: the members of each, twice a second.</summary>
        private async void Poll()
        {
            polling = true;
            while (Channels.Count > 0)
            {
                await Task.Delay(500);
                foreach (var channelName in Channels.Keys.ToList())
                {
                    try { Apply(channelName, await SendAsync(HttpMethod.Get, channelName, "")); }
                    catch (Exception exception) { UnityEngine.Debug.LogWarning("Vivox stand-in: " + exception.Message); }
                }
            }
            polling = false;
        }

        /// <summary>A request to the server stand-in's channel members (off the main thread); the members it answers.</summary>
        private async Task<JArray> SendAsync(HttpMethod method, string channelName, string action)
        {
            var request = new HttpRequestMessage(method, Environment.GetEnvironmentVariable("GAME_SERVER_URL")?.TrimEnd('/')
                + "/vivox/channels/" + Uri.EscapeDataString(channelName) + action);
            if (method == HttpMethod.Post)
                request.Content = new StringContent(JsonConvert.SerializeObject(new { playerId, displayName }), Encoding.UTF8, "application/json");
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["members"] as JArray ?? new JArray();
        }

        public void MuteInputDevice() => IsInputDeviceMuted = true;
        public void UnmuteInputDevice() => IsInputDeviceMuted = false;
        public void UnmuteOutputDevice() => IsOutputDeviceMuted = false;

        private async Task RequestTokenAsync(string action, string channelUri, string fromUserUri)
        {
            // As the service does with a registered provider: the token is fetched for each action, and an
            // action without a token fails.
            if (tokenProvider == null)
                throw new InvalidOperationException("No Vivox token provider and no token key.");
            var token = await tokenProvider.GetTokenAsync(Option("issuer"), TimeSpan.FromSeconds(90), null, action,
                channelUri, fromUserUri, Option("domain"));
            if (string.IsNullOrEmpty(token))
                throw new InvalidOperationException("Vivox token missing for " + action + ".");
            TokenActions.Add(action);
        }

        private static string Option(string name) =>
            UnityServices.Options.Values.TryGetValue("com.unity.services.vivox." + name, out var value) ? value as string : null;
    }

    /// <summary>Stand-in control for tests: what the service was asked, and a participant's speech.</summary>
    public static class VivoxStandIn
    {
        /// <summary>The actions ("login", "join") for which a token was fetched, in order.</summary>
        public static IReadOnlyList<string> TokenActions => VivoxService.Service.TokenActions;

        /// <summary>Speech as the service would detect it for that participant.</summary>
        public static void SetSpeech(VivoxParticipant participant, bool speaking, double energy)
        {
            participant.SpeechDetected = speaking;
            participant.AudioEnergy = energy;
        }
    }
}
