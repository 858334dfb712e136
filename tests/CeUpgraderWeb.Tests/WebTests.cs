/*
 * Runs the web host in-process against a fresh temp working directory and seeds two users in the
 * SQLite auth database. It then drives the REST routes and one gRPC stream through the host. The
 * temp directory holds the Comm and Devices files copied from the build output plus two generated
 * firmware containers. HostFixture is shared by every test in WebTests through IClassFixture, so
 * its logged-in Client, the host's sessions and the database persist from test to test. The
 * helpers build on each other: CreateSessionWithDevice creates a channel aimed at a listener that
 * never answers, a session on c1.json, and one device on that channel. The fixture changes the
 * process-wide current directory, and Dispose restores it before deleting the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using CeUpgraderProto;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.IdentityModel.JsonWebTokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static System.Net.HttpStatusCode;

namespace CeUpgraderWeb.Tests
{
    /// <summary>
    /// The real host, run with the working directory set to a fresh folder laid out like the
    /// program's output folder (Comm/, Devices/, Containers/); users go into the fixed auth database.
    /// </summary>
    public class HostFixture : IDisposable
    {
        /// <summary>
        /// Both users share one password. Tests that log out or expire a token log in as OtherUser
        /// on their own client, which leaves the fixture's Client logged in as User.
        /// </summary>
        public const string User = "webtest", OtherUser = "webtest2", Password = "p@ss word";
        /// <summary>
        /// A new GUID gives each fixture instance its own folder under the temp path.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ceweb-" + Guid.NewGuid());
        /// <summary>
        /// Captured before the constructor switches directories, so Dispose can switch back.
        /// </summary>
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        // Accepts connections (the kernel backlog) and never answers, so a started session keeps running.
        private readonly TcpListener _silent = new TcpListener(IPAddress.Loopback, 0);
        public readonly WebApplicationFactory<Program> Factory = new WebApplicationFactory<Program>();
        public readonly HttpClient Client;
        /// <summary>
        /// The listener is created with port 0, so this reports the real bound port only after
        /// _silent.Start() in the constructor.
        /// </summary>
        public int Port => ((IPEndPoint)_silent.LocalEndpoint).Port;

        public HostFixture()
        {
            // Only top-level files of these two folders are copied. Containers is created empty
            // and filled with generated files below.
            foreach (var sub in new[] { "Comm", "Devices" })
            {
                Directory.CreateDirectory(Path.Combine(_dir, sub));
                foreach (var f in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, sub)))
                    File.Copy(f, Path.Combine(_dir, sub, Path.GetFileName(f)));
            }
            Directory.CreateDirectory(Path.Combine(_dir, "Containers"));
            // The factory looks for its content-root manifest in the working directory.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "MvcTestingAppManifest.json"), Path.Combine(_dir, "MvcTestingAppManifest.json"));
            // The two containers differ only in file name, which lets Sessions_Routes detect the
            // switch to c2.json through firmwareName.
            foreach (var name in new[] { "c1.json", "c2.json" })
                File.WriteAllText(Path.Combine(_dir, "Containers", name), JsonConvert.SerializeObject(new
                {
                    Name = "CE838 Coordinator", Version = "1.2.3.4", Author = "test", CreationDate = DateTime.UtcNow,
                    BlockSize = 64, Firmware = Convert.ToBase64String(new byte[1000])
                }));
            // All earlier paths are absolute. From here on, relative paths resolve inside _dir,
            // and the host reads them there once CreateClient starts it.
            Directory.SetCurrentDirectory(_dir);

            // This database path is fixed and outside _dir, so it outlives the fixture. The DELETE
            // before the INSERT lets reruns insert the same two names again.
            Directory.CreateDirectory("/mnt/optfs/data");
            using (var db = new SqliteConnection("Data Source=/mnt/optfs/data/DataBase.sqlite3"))
            {
                db.Open();
                var cmd = db.CreateCommand();
                // The contents of Users.sql run first in the same command text, followed by the
                // parameterised delete and insert.
                cmd.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Users.sql")) +
                    "DELETE FROM Users WHERE Name IN ($u1, $u2); INSERT INTO Users (Name, Password) VALUES ($u1, $p), ($u2, $p);";
                cmd.Parameters.AddWithValue("$u1", User);
                cmd.Parameters.AddWithValue("$u2", OtherUser);
                cmd.Parameters.AddWithValue("$p", Password);
                cmd.ExecuteNonQuery();
            }
            // Started before any session is created, so Port and the channels built from it point
            // at a live socket.
            _silent.Start();
            // CreateClient builds and starts the host on its first call, after the working
            // directory has already been switched.
            Client = Factory.CreateClient();
            // The constructor cannot await, so .Result blocks until the login returns. The
            // access_token field becomes the Bearer token for every later call on Client.
            var login = Send(HttpMethod.Post, "Auth/Login", new { Name = User, Password }).Result.Body;
            Client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["access_token"]);
        }

        /// <summary>
        /// Prefixes "api/", sends body as JSON when it is non-null, and uses the given client or
        /// else the shared, logged-in Client.
        /// </summary>
        public async Task<(HttpStatusCode Code, JToken Body)> Send(HttpMethod method, string url, object body = null, HttpClient client = null)
        {
            var request = new HttpRequestMessage(method, "api/" + url);
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            var response = await (client ?? Client).SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // Text starting with '{', '[' or '"' is parsed as JSON, other text is wrapped as a
            // string value, and an empty body gives null. For example, "[1]" becomes a JArray and
            // "ok" becomes JValue("ok").
            return (response.StatusCode, text.Length == 0 ? null : text[0] is '{' or '[' or '"' ? JToken.Parse(text) : new JValue(text));
        }

        public async Task<int> CreateChannel(int port)
        {
            var (_, created) = await Send(HttpMethod.Post, "Channels/CreateDefaultSettings", new { LibName = "TcpIpDirect", SettingsName = "tcp" });
            var id = (int)created["id"];
            var (code, _) = await Send(HttpMethod.Put, $"Channels/PutSettings/{id}", new { Name = "tcp", Settings = new { Ip = "127.0.0.1", Port = port } });
            Assert.Equal(OK, code);
            return id;
        }

        /// <summary>
        /// Every session is created on c1.json. The returned guid identifies it in later routes.
        /// </summary>
        public async Task<string> CreateSession()
        {
            var (code, session) = await Send(HttpMethod.Post, "Sessions/CreateSession", new { SessionName = "s", ContainerName = "c1.json" });
            Assert.Equal(OK, code);
            return (string)session["guid"];
        }

        /// <summary>
        /// The channel targets the silent listener, so a started update connects and then waits,
        /// keeping the session active. Each call adds a new channel, session and device that no
        /// test removes.
        /// </summary>
        public async Task<(string Session, string Device)> CreateSessionWithDevice()
        {
            var channel = await CreateChannel(Port);
            var session = await CreateSession();
            var (code, added) = await Send(HttpMethod.Post, $"Devices/AddDevices/{session}", new[] { new { Name = "d1", ConnectionSettingId = channel } });
            Assert.Equal(OK, code);
            // Single also asserts that exactly one device came back.
            return (session, (string)added.Single()["guid"]);
        }

        /// <summary>
        /// The host is disposed before the listener stops, and the directory is restored before the
        /// folder is deleted.
        /// </summary>
        public void Dispose()
        {
            Factory.Dispose();
            _silent.Stop();
            Directory.SetCurrentDirectory(_oldDir);
            Directory.Delete(_dir, true);
        }
    }

    public class WebTests : IClassFixture<HostFixture>
    {
        private readonly HostFixture F;
        private static readonly HttpMethod Get = HttpMethod.Get, Post = HttpMethod.Post, Put = HttpMethod.Put, Delete = HttpMethod.Delete;

        public WebTests(HostFixture fixture) => F = fixture;

        [Fact]
        public async Task Auth_LoginCheckTokenLogout_TokenRefusedAfterLogout()
        {
            // A separate client, so logging out affects only this token and not the fixture's
            // Client.
            var client = F.Factory.CreateClient();
            var (code, login) = await F.Send(Post, "Auth/Login", new { Name = HostFixture.OtherUser, HostFixture.Password }, client);
            Assert.Equal(OK, code);
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (string)login["access_token"]);
            Assert.Equal(OK, (await F.Send(Post, "Auth/CheckToken", client: client)).Code);
            Assert.Equal(OK, (await F.Send(Post, "Auth/Logout", client: client)).Code);
            // The same token that passed before Logout is refused afterwards.
            Assert.Equal(Unauthorized, (await F.Send(Post, "Auth/CheckToken", client: client)).Code);
        }

        [Fact]
        public async Task Auth_ExpiredToken_StaysRefused()
        {
            var client = F.Factory.CreateClient();
            var jwt = (string)(await F.Send(Post, "Auth/Login", new { Name = HostFixture.OtherUser, HostFixture.Password }, client)).Body["access_token"];
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", jwt);
            // Reaches the host's static token storage in-process and sets this token's TokenDate
            // one second in the past. The test expects the host to treat that as expired.
            Auth.TokenStorage.TokenStorageInstance.GetUserToken(new JsonWebToken(jwt)).TokenDate = DateTime.UtcNow.AddSeconds(-1);
            Assert.Equal(Unauthorized, (await F.Send(Post, "Auth/CheckToken", client: client)).Code);
            // A second check shows the refusal persists across requests.
            Assert.Equal(Unauthorized, (await F.Send(Post, "Auth/CheckToken", client: client)).Code);
        }

        [Fact]
        public async Task Auth_WrongPassword_Gets400()
        {
            // A wrong password is answered with 400, not 401.
            var (code, _) = await F.Send(Post, "Auth/Login", new { Name = HostFixture.User, Password = "wrong" }, F.Factory.CreateClient());
            Assert.Equal(BadRequest, code);
        }

        [Fact]
        public async Task RequestWithoutToken_IsRefused()
        {
            // A fresh client carries no Authorization header.
            Assert.Equal(Unauthorized, (await F.Send(Get, "Sessions/GetSessions", client: F.Factory.CreateClient())).Code);
        }

        [Fact]
        public async Task Channels_Routes()
        {
            Assert.Contains("TcpIpDirect", (await F.Send(Get, "Channels/AvailableConLibs")).Body.Values<string>());
            // A port of its own: the channel of a running session (the silent port) cannot be deleted.
            var id = await F.CreateChannel(F.Port + 1);
            // The new id must appear in the full settings list.
            Assert.Contains(id, (await F.Send(Get, "Channels/GetSettings")).Body.Select(s => (int)s["id"]));
            Assert.Equal(F.Port + 1, (int)(await F.Send(Get, $"Channels/GetSettingsById/{id}")).Body["libSettings"]["port"]);
            Assert.Equal(NoContent, (await F.Send(Delete, $"Channels/DeleteSettings/{id}")).Code);
            // A deleted id is answered with 400, not 404.
            Assert.Equal(BadRequest, (await F.Send(Get, $"Channels/GetSettingsById/{id}")).Code);
        }

        [Fact]
        public async Task Sessions_Routes()
        {
            Assert.Contains("c1.json", (await F.Send(Get, "Sessions/GetContainerNames")).Body.Values<string>());
            var guid = await F.CreateSession();
            Assert.Contains(guid, (await F.Send(Get, "Sessions/GetSessions")).Body.Select(s => (string)s["guid"]));
            // The container name travels in the query string, and the route returns 204.
            Assert.Equal(NoContent, (await F.Send(Put, $"Sessions/PutContainer/{guid}?containerName=c2.json")).Code);
            var settings = (await F.Send(Get, $"Sessions/GetSession/{guid}")).Body["sessionSettings"];
            // The settings object is round-tripped as fetched, with only forceUpdate flipped, so
            // the PUT carries every other field unchanged.
            settings["forceUpdate"] = true;
            Assert.Equal(OK, (await F.Send(Put, "Sessions/PutSessionSettings", settings)).Code);
            Assert.Equal(OK, (await F.Send(Put, $"Sessions/PutProtocolSettings/{guid}", new { Timeout = "00:00:05" })).Code);
            var session = (await F.Send(Get, $"Sessions/GetSession/{guid}")).Body;
            Assert.Equal("c2.json", (string)session["firmwareName"]);
            Assert.True((bool)session["sessionSettings"]["forceUpdate"]);
            // protocolSettings is compared as a string, so the check only requires the timeout
            // text to appear in it.
            Assert.Contains("00:00:05", (string)session["protocolSettings"]);
            // Dropping progress is allowed on a session that is not running.
            // RunningSession_CannotBeRemovedOrDropped covers the refused case.
            Assert.Equal(OK, (await F.Send(Put, $"Sessions/DropSessionProgress/{guid}")).Code);
            Assert.Equal(NoContent, (await F.Send(Delete, $"Sessions/RemoveSession/{guid}")).Code);
            Assert.Equal(BadRequest, (await F.Send(Get, $"Sessions/GetSession/{guid}")).Code);
        }

        [Fact]
        public async Task Devices_Routes()
        {
            var (session, device) = await F.CreateSessionWithDevice();
            var (_, stored) = await F.Send(Get, $"Devices/GetDevice/{device}");
            // The stored connectionSettingId is sent back unchanged, and the response body carries
            // the updated device.
            var (code, put) = await F.Send(Put, "Devices/PutDevice", new { Guid = device, Name = "d2", ConnectionSettingId = (int)stored["connectionSettingId"] });
            Assert.Equal("d1", (string)stored["name"]);
            Assert.Equal("d2", (string)put["name"]);
            // Removal uses PUT with the session guid and a list of device guids.
            Assert.Equal(NoContent, (await F.Send(Put, "Devices/RemoveDevices", new { SessionGuid = session, DevicesGuids = new[] { device } })).Code);
            Assert.Equal(BadRequest, (await F.Send(Get, $"Devices/GetDevice/{device}")).Code);
        }

        [Fact]
        public async Task Updater_Routes()
        {
            // Required settings are keyed by library name.
            Assert.NotNull((await F.Send(Get, "Updater/GetRequiredSettings")).Body["TcpIpDirect"]);
            var (session, _) = await F.CreateSessionWithDevice();
            Assert.Equal(OK, (await F.Send(Post, $"Updater/StartUpdate/{session}")).Code);
            // isActive stays true because the silent listener accepts the connection but never
            // replies.
            Assert.True((bool)(await F.Send(Get, $"Sessions/GetSession/{session}")).Body["isActive"]);
            Assert.Equal(OK, (await F.Send(Post, $"Updater/StopUpdate/{session}")).Code);
            // Stopping an already stopped session is answered with 400.
            Assert.Equal(BadRequest, (await F.Send(Post, $"Updater/StopUpdate/{session}")).Code);
        }

        [Fact]
        public async Task RunningSession_CannotBeRemovedOrDropped()
        {
            var (session, _) = await F.CreateSessionWithDevice();
            Assert.Equal(OK, (await F.Send(Post, $"Updater/StartUpdate/{session}")).Code);
            Assert.Equal(BadRequest, (await F.Send(Delete, $"Sessions/RemoveSession/{session}")).Code);
            Assert.Equal(BadRequest, (await F.Send(Put, $"Sessions/DropSessionProgress/{session}")).Code);
            // Stopped at the end so the session does not keep running on the shared host.
            Assert.Equal(OK, (await F.Send(Post, $"Updater/StopUpdate/{session}")).Code);
        }

        [Fact]
        public async Task Statistic_Routes()
        {
            var (session, _) = await F.CreateSessionWithDevice();
            // Exactly one device was added to this new session.
            Assert.Equal(1, (int)(await F.Send(Get, $"Statistic/SessionStatistic?sessionGuid={session}")).Body["deviceAll"]);
            Assert.Contains(session, (await F.Send(Get, "Statistic/SessionsStatistic")).Body.Select(s => (string)s["sessionGuid"]));
            // Only ">= 1" holds here, because other tests on the shared host add their own
            // devices.
            Assert.True((int)(await F.Send(Get, "Statistic/GlobalStatistics")).Body["deviceAll"] >= 1);
        }

        [Fact]
        public async Task Grpc_GetDeviceStates_CompletesStream()
        {
            // Routes the gRPC channel through the in-memory test server's handler, not a network
            // socket.
            var channel = GrpcChannel.ForAddress(F.Factory.Server.BaseAddress, new GrpcChannelOptions { HttpHandler = F.Factory.Server.CreateHandler() });
            using var call = new Getters.GettersClient(channel).GetDeviceStates(new Empty());
            // MoveNext returning false means the stream ended without sending any message.
            Assert.False(await call.ResponseStream.MoveNext(default));
            Assert.Equal(StatusCode.OK, call.GetStatus().StatusCode);
        }
    }
}
