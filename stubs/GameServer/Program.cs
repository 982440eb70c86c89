// Stand-in for the game's server: ASP.NET Core minimal APIs and a SignalR hub, all state in memory.
// Routed by path only: the client's many hosts all reach it through GAME_SERVER_URL.
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GameServer
{
    public static class ServerMain
    {
        public static void Main(string[] args)
        {
            var app = GameServerApp.Build(args);
            app.Run();
        }
    }

    public static class GameServerApp
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddSingleton<ServerState>();
            builder.Services.AddSignalR().AddJsonProtocol();
            var app = builder.Build();
            app.MapHub<GameHub>("/gamehub");
            Endpoints.MapAll(app);
            return app;
        }

        /// <summary>Starts a server on a free loopback port (for tests) and returns it with its base URL.</summary>
        public static async Task<(WebApplication app, string url)> StartAsync()
        {
            var app = Build(new[] { "--urls", "http://127.0.0.1:0" });
            await app.StartAsync();
            var url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
            return (app, url);
        }
    }

    /// <summary>Each area of the server maps its endpoints in a file of its own.</summary>
    public static partial class Endpoints
    {
        public static void MapAll(WebApplication app)
        {
            MapAccounts(app);
            MapGroups(app);
            MapChallenges(app);
            MapMatches(app);
            MapKing(app);
            MapOkey(app);
            MapVoice(app);
            MapVoiceChannels(app);
        }

        static partial void MapAccounts(WebApplication app);
        static partial void MapGroups(WebApplication app);
        static partial void MapChallenges(WebApplication app);
        static partial void MapMatches(WebApplication app);
        static partial void MapKing(WebApplication app);
        static partial void MapOkey(WebApplication app);
        static partial void MapVoice(WebApplication app);
        static partial void MapVoiceChannels(WebApplication app);
    }

    /// <summary>All of the server's state, in memory; each area adds its own part in its own file.</summary>
    public sealed partial class ServerState
    {
        public readonly object Gate = new object();
    }

    /// <summary>The SignalR hub at /gamehub; each area adds its methods in its own file.</summary>
    public sealed partial class GameHub : Microsoft.AspNetCore.SignalR.Hub
    {
        readonly ServerState state;
        public GameHub(ServerState state) { this.state = state; }
    }
}
