// Stand-in for Unity Services Core, Unity Authentication and Vivox (the Unity packages
// com.unity.services.core, .authentication and .vivox). Plain and in memory, no audio: initialisation,
// anonymous sign-in with a player id, Vivox login and channel join that ask the registered
// IVivoxTokenProvider for a token as the service does, participants reported through the added/removed
// events, mute calls that change state. Only the members src calls, the service's own state readers and
// LogoutAsync that tests use, and VivoxStandIn (below), by which a test plays the other people in a channel.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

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
        private IVivoxTokenProvider tokenProvider;
        private bool initialized;
        private string userUri;
        private string displayName;
        internal readonly Dictionary<string, List<VivoxParticipant>> Channels = new Dictionary<string, List<VivoxParticipant>>();
        /// <summary>Others already in a channel this client has not joined yet (the test's side).</summary>
        internal readonly Dictionary<string, List<VivoxParticipant>> Waiting = new Dictionary<string, List<VivoxParticipant>>();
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
            displayName = options?.DisplayName ?? AuthenticationService.Instance.PlayerId;
            IsLoggedIn = true;
        }

        public async Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability, ChannelOptions channelOptions = null)
        {
            if (!IsLoggedIn)
                throw new InvalidOperationException("Vivox is not logged in.");
            await RequestTokenAsync("join", "sip:confctl-g-" + Option("issuer") + "." + channelName + "@" + Option("domain"), userUri);
            var members = new List<VivoxParticipant>
            {
                new VivoxParticipant(channelName, AuthenticationService.Instance.PlayerId, displayName, true)
            };
            if (Waiting.TryGetValue(channelName, out var others))
                members.AddRange(others);
            Channels[channelName] = members;
            foreach (var member in members)
                ParticipantAddedToChannel?.Invoke(member);
        }

        public Task LeaveChannelAsync(string channelName)
        {
            if (Channels.TryGetValue(channelName, out var members))
            {
                Channels.Remove(channelName);
                foreach (var member in members)
                    ParticipantRemovedFromChannel?.Invoke(member);
            }
            return Task.CompletedTask;
        }

        public async Task LogoutAsync()
        {
            foreach (var channelName in Channels.Keys.ToList())
                await LeaveChannelAsync(channelName);
            IsLoggedIn = false;
        }

        internal void RaiseAdded(VivoxParticipant participant) => ParticipantAddedToChannel?.Invoke(participant);
        internal void RaiseRemoved(VivoxParticipant participant) => ParticipantRemovedFromChannel?.Invoke(participant);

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

    /// <summary>Stand-in control for tests: other people in a voice channel, and what the service was asked.</summary>
    public static class VivoxStandIn
    {
        /// <summary>The actions ("login", "join") for which a token was fetched, in order.</summary>
        public static IReadOnlyList<string> TokenActions => VivoxService.Service.TokenActions;

        /// <summary>Someone else enters the channel; reported at once if this client is in it, else on join.</summary>
        public static VivoxParticipant AddRemoteParticipant(string channelName, string playerId, string displayName)
        {
            var participant = new VivoxParticipant(channelName, playerId, displayName, false);
            var service = VivoxService.Service;
            if (!service.Waiting.TryGetValue(channelName, out var waiting))
                service.Waiting[channelName] = waiting = new List<VivoxParticipant>();
            waiting.Add(participant);
            if (service.Channels.TryGetValue(channelName, out var members))
            {
                members.Add(participant);
                service.RaiseAdded(participant);
            }
            return participant;
        }

        /// <summary>Someone else leaves the channel.</summary>
        public static void RemoveRemoteParticipant(VivoxParticipant participant)
        {
            var service = VivoxService.Service;
            if (service.Waiting.TryGetValue(participant.ChannelName, out var waiting))
                waiting.Remove(participant);
            if (service.Channels.TryGetValue(participant.ChannelName, out var members) && members.Remove(participant))
                service.RaiseRemoved(participant);
        }

        /// <summary>Speech as the service would detect it for that participant.</summary>
        public static void SetSpeech(VivoxParticipant participant, bool speaking, double energy)
        {
            participant.SpeechDetected = speaking;
            participant.AudioEnergy = energy;
        }
    }
}
