// Stand-in for Unity Gaming Services (Unity.Services.Core, .Authentication, .Multiplayer, .Relay, .Relay.Models): not rebuilt.
// Application.cloudProjectId is empty, so the game's own check stops before these; a call that needs Unity's servers throws.
using System;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions
    {
        internal string Profile;
    }

    public static class InitializationOptionsExtensions
    {
        public static InitializationOptions SetProfile(this InitializationOptions options, string profile) { options.Profile = profile; return options; }
    }

    public static class UnityServices
    {
        public static ServicesInitializationState State { get; private set; }

        public static Task InitializeAsync(InitializationOptions options = null)
        {
            // Past the project id check, the stub ignores the options and their profile and sets
            // State straight to Initialized without reaching any server, whereas Unity's passes
            // through Initializing while it sets up its services.
            if (string.IsNullOrEmpty(Application.cloudProjectId)) throw new InvalidOperationException("Unity Services stand-in: Unity Services need a Unity Cloud project id; this build has none.");
            State = ServicesInitializationState.Initialized;
            return Task.CompletedTask;
        }
    }
}

namespace Unity.Services.Authentication
{
    public class SignInOptions { }

    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        Task SignInAnonymouslyAsync(SignInOptions options = null);
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new Service();

        sealed class Service : IAuthenticationService
        {
            /// <summary>
            /// Fixed at false in this stub, whereas Unity's turns true after a successful sign-in.
            /// </summary>
            public bool IsSignedIn => false;
            public Task SignInAnonymouslyAsync(SignInOptions options = null) =>
                throw new InvalidOperationException("Unity Services stand-in: anonymous sign-in needs Unity's authentication server, which is not available here.");
        }
    }
}

namespace Unity.Services.Relay.Models
{
    public class Allocation { }

    public enum RelayProtocol { Default, UDP, DTLS, WSS }

    public static class AllocationUtils
    {
        /// <summary>
        /// Returns an empty RelayServerData and ignores both the allocation and the protocol,
        /// whereas Unity's fills it from the allocation's endpoint, keys and connection data for
        /// that protocol.
        /// </summary>
        public static RelayServerData ToRelayServerData(this Allocation allocation, RelayProtocol protocol) => new();
    }
}

namespace Unity.Services.Relay
{
    using Unity.Services.Relay.Models;

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new Service();

        sealed class Service : IRelayService
        {
            public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) =>
                throw new InvalidOperationException("Unity Services stand-in: a Relay allocation needs Unity's Relay servers, which are not available here.");
        }
    }
}

namespace Unity.Services.Multiplayer
{
    using Unity.Services.Relay.Models;

    public interface ISession
    {
        string Code { get; }
        Task LeaveAsync();
    }

    public interface IHostSession : ISession { }

    public class NetworkOptions
    {
        public RelayProtocol RelayProtocol { get; set; }
    }

    public abstract class BaseSessionOptions
    {
        internal NetworkOptions Network;
        internal bool Relay;
        internal string Region;
    }

    public class SessionOptions : BaseSessionOptions
    {
        public bool IsPrivate { get; set; }
        public int MaxPlayers { get; set; }
        public string Name { get; set; }
    }

    public class JoinSessionOptions : BaseSessionOptions { }

    public static class SessionOptionsExtensions
    {
        public static T WithRelayNetwork<T>(this T options, string region = null) where T : BaseSessionOptions { options.Relay = true; options.Region = region; return options; }
        public static T WithNetworkOptions<T>(this T options, NetworkOptions networkOptions) where T : BaseSessionOptions { options.Network = networkOptions; return options; }
    }

    public enum SessionError { Unknown, SessionNotFound, SessionNotFoundWhenJoining }

    public class SessionException : Exception
    {
        public SessionException(string message, SessionError error) : base(message) { Error = error; }
        public SessionError Error { get; }
    }

    public interface IMultiplayerService
    {
        Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = null);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new Service();

        sealed class Service : IMultiplayerService
        {
            public Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions) =>
                throw new InvalidOperationException("Unity Services stand-in: creating a session needs Unity's Multiplayer servers, which are not available here.");
            public Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = null) =>
                throw new InvalidOperationException("Unity Services stand-in: joining a session needs Unity's Multiplayer servers, which are not available here.");
        }
    }
}
