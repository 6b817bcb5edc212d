/*
 * Plain data holders behind the view models. Server is one entry from the server list JSON, and
 * PageModel holds the launcher state that Backend and MenuCode wrap. Neither class raises change
 * notifications, so bound updates must go through those wrapping properties.
 */
namespace PelraRa.Main.PageVM
{
    public class Server
    {
        public string DisplayName { get; set; }
        public string Players { get; set; }
        public string MaxPlayers { get; set; }
        public bool Active { get; set; }
    }
    public class PageModel
    {
        public object CurrentView { get; set; }
        public string Online { get; set; }
        public string GameState { get; set; }
        public bool IsRunning { get; set; }
        public bool BTNPressed { get; set; }
        public bool IsActiveServer { get; set; }
        public bool IsUpdated { get; set; }
        public bool IsUpdatedLauncher { get; set; }

        public Server server1 { get; set; }
        public Server server2 { get; set; }
        public Server server3 { get; set; }

        public string _downloadSpeed = "0 KB/s";

        public double _progressValue = 0;
        public string TotalSize = "0 MB";

    }
}
