using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Plain HTTP to the in-process server, as the tests' other players (and the tests behind the client) use it.
    /// </summary>
    public static class TestHttp
    {
        static readonly HttpClient Http = new HttpClient();

        /// <summary>Status, the answer as JSON when it is an object (else default), and its text.</summary>
        public static (int status, JsonElement json, string text) Send(HttpMethod method, string path, object body = null, string token = null)
        {
            var request = new HttpRequestMessage(method, TestKit.ServerUrl.TrimEnd('/') + path);
            if (body != null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            if (token != null) request.Headers.Add("X-Session-Token", token);
            var response = Http.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            JsonElement json = default;
            if (text.StartsWith("{")) json = JsonDocument.Parse(text).RootElement.Clone();
            return ((int)response.StatusCode, json, text);
        }

        public static (int status, JsonElement json, string text) Get(string path) => Send(HttpMethod.Get, path);

        /// <summary>A POST that must answer 200; its answer object.</summary>
        public static JsonElement Post(string path, object body, string token = null)
        {
            var answer = Send(HttpMethod.Post, path, body, token);
            Assert.True(answer.status == 200, path + ": " + answer.text);
            return answer.json;
        }

        /// <summary>A new guest session through the accounts endpoint.</summary>
        public static (string id, string token) Guest(string device)
        {
            var auth = Post("/api/auth/guest", new { guestId = Guid.NewGuid().ToString(), deviceId = device, deviceName = "test" });
            return (auth.GetProperty("playerId").GetString(), auth.GetProperty("sessionToken").GetString());
        }

        /// <summary>A new group of the owner (over HTTP), the others added as members straight in the server's state.</summary>
        public static string GroupWith(string ownerId, string namePrefix, IEnumerable<string> members)
        {
            string groupId = Post("/api/groups/create", new { ownerPlayerId = ownerId, groupName = namePrefix + Guid.NewGuid().ToString("N").Substring(0, 8) })
                .GetProperty("groupId").GetString();
            var server = TestKit.State;
            lock (server.Gate)
                foreach (var id in members)
                    server.Groups[groupId].Members.Add(new GameServer.GroupMemberRecord { PlayerId = id, Role = "Member", JoinedAt = DateTime.UtcNow });
            return groupId;
        }

        public sealed class Member { public string id, token, email, name; }

        public static string NewEmail() => "a" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";

        /// <summary>A registered account through the accounts endpoints, the code read from the server's mailbox.</summary>
        public static Member Register(string name, string device)
        {
            string email = NewEmail();
            Post("/api/auth/register", new { email, displayName = name, deviceId = device, deviceName = "test" });
            var auth = Post("/api/auth/verify-registration", new { email, code = TestKit.State.LastMailTo(email), deviceId = device, deviceName = "test" });
            return new Member { id = auth.GetProperty("playerId").GetString(), token = auth.GetProperty("sessionToken").GetString(), email = email, name = name };
        }
    }
}
