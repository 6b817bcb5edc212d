/*
 * Runs Helper's network calls against a StubServer that serves the data folder beside the tests,
 * on the port of the FileServer setting. The tests check three things: the manifest matches every
 * file under data/client by count, size and MD5; the web version equals the ProductVersion of
 * Helper's own assembly; and the server list gives three entries with exactly one inactive, but is
 * empty where nothing listens.
 */
using PelraRa.Main.PageMD;
using PelraRa.Stubs;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PelraRa.Tests
{
    public class StubServerTests : IDisposable
    {
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        /// <summary>
        /// xUnit makes a new instance for each test, so each test starts its own listener, and
        /// Dispose closes it before the next test binds the same port.
        /// </summary>
        private readonly StubServer stub = new StubServer(new Uri(ConfigurationManager.AppSettings["FileServer"]).Port, Data);

        public void Dispose()
        {
            stub.Stop();
        }

        [Fact]
        public async Task GameFileCheck_ManifestMatchesEachFileOfTheClient()
        {
            var manifest = await Helper.GetManifestDataAsync();
            string client = Path.Combine(Data, "client");
            string[] files = Directory.GetFiles(client, "*", SearchOption.AllDirectories);
            Assert.Equal(files.Length, manifest.Count);
            foreach (string file in files)
            {
                // Keys are built the way the server builds them: the path relative to data/client,
                // with forward slashes.
                var entry = manifest[file.Substring(client.Length + 1).Replace('\\', '/')];
                Assert.Equal(new FileInfo(file).Length, entry.size);
                Assert.Equal(entry.md5, await Helper.CalculateMD5(file));
            }
        }

        [Fact]
        public async Task SelfUpdate_WebVersionIsTheLaunchersOwn()
        {
            string own = FileVersionInfo.GetVersionInfo(typeof(Helper).Assembly.Location).ProductVersion;
            Assert.Equal(own, await Helper.GetWebFileVersion());
        }

        [Fact]
        public async Task Servers_ListedFromApiAndEmptyWhereNothingListens()
        {
            var servers = await Helper.InformationServer(ConfigurationManager.AppSettings["ApiServer"] + "servers/list");
            // Both the count of three and the single inactive entry come from data/servers.json.
            Assert.Equal(3, servers.Count);
            Assert.Single(servers.Values, server => !server.Active);
            // Port 1 on loopback is taken to have no listener, so the failed connection must yield
            // an empty result rather than an exception.
            Assert.Empty(await Helper.InformationServer("http://127.0.0.1:1/servers/list"));
        }
    }
}
