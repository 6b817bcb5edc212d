/*
 * Tests Helper and PatchRegedit without a server: the players text for no server, an inactive one
 * and an active one; a file's lowercase-hex MD5, and an empty string once the file is gone; a
 * folder path round-tripped through the registry; and finding and killing a process by name.
 */
using PelraRa.Main.PageMD;
using PelraRa.Main.PageVM;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace PelraRa.Tests
{
    public class HelperTests
    {
        [Fact]
        public void PlayersInfo_ShowsNothingOffOrPlayersOfMax()
        {
            Assert.Equal(string.Empty, Helper.GetPlayersInfo(null));
            Assert.Equal("Выключен", Helper.GetPlayersInfo(new Server { Players = "5", MaxPlayers = "100", Active = false }));
            Assert.Equal("5/100", Helper.GetPlayersInfo(new Server { Players = "5", MaxPlayers = "100", Active = true }));
        }

        [Fact]
        public async Task CalculateMD5_HashesFileAndGivesEmptyForMissingFile()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "abc");
            // The expected value is the MD5 of the three bytes abc, in lowercase hex.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", await Helper.CalculateMD5(path));
            File.Delete(path);
            Assert.Equal(string.Empty, await Helper.CalculateMD5(path));
        }

        [Fact]
        public void GameFolder_StoredAndReadBackFromRegistry()
        {
            string folder = Path.GetTempPath();
            // Writes to the real per-user key, so it replaces any folder path already stored
            // there.
            PatchRegedit.SaveFolderPathToRegistry(folder);
            Assert.Equal(folder, PatchRegedit.LoadFolderPathFromRegistry());
        }

        [Fact]
        public void GameProcess_SeenRunningAndKilled()
        {
            string exe = Path.Combine(Path.GetTempPath(), "RustClient");
            // A copy of /bin/sleep under the searched name gives a process with that name, and the
            // argument 30 keeps it alive long enough for both checks.
            File.Copy("/bin/sleep", exe, true);
            Process game = Process.Start(exe, "30");
            Assert.True(Helper.IsProcessRunning("RustClient"));
            Helper.KillProcess("RustClient");
            // Allows up to five seconds for the kill to take effect before checking that the name
            // is no longer found.
            Assert.True(game.WaitForExit(5000));
            Assert.False(Helper.IsProcessRunning("RustClient"));
        }
    }
}
