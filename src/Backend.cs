/*
 * Drives the launcher's main screen for a game client. Backend wraps a PageModel in properties
 * that raise change notifications, and its constructor checks for RustClient.exe beside the
 * launcher before starting four background loops: a status reporter, a server-list fetch, a
 * launcher self-update check and a process watcher. InstallCommand either compares local files
 * with a remote manifest and downloads what differs, or, once IsUpdated is set, starts or closes
 * the client. The play-button label in GameState is written from the command, the download and the
 * watcher loop. MenuCode creates the Backend and exposes it as the current view.
 */
using Newtonsoft.Json;
using PelraRa.Main.PageMD;
using PelraRa.Main.PageVM;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static PelraRa.Main.PageMD.Helper;

namespace PelraRa.Main
{
    /// <summary>
    /// Each wrapper property below stores its value in pageModel_ and raises a notification so
    /// bindings refresh.
    /// </summary>
    class Backend : VMBASE
    {

        ObservableCollection<Server> _servers = new ObservableCollection<Server>();
        private readonly PageModel pageModel_;
        private readonly MenuCode menuCode;
        private WebClient _webClient = new WebClient();
        /// <summary>
        /// Unlike the other setters, this one notifies only when the value actually changes.
        /// </summary>
        public bool IsUpdated { get { return pageModel_.IsUpdated; } set { if (pageModel_.IsUpdated != value) { pageModel_.IsUpdated = value; OnPropertyChanged(nameof(IsUpdated)); } } }
        public bool IsRunning { get { return pageModel_.IsRunning; } set { pageModel_.IsRunning = value; OnPropertyChanged(nameof(IsRunning)); } }
        public string GameState { get { return pageModel_.GameState; } set { pageModel_.GameState = value; OnPropertyChanged(nameof(GameState)); } }
        public string Online { get { return pageModel_.Online; } set { pageModel_.Online = value; OnPropertyChanged(nameof(Online)); } }
        /// <summary>
        /// These strings are computed on every read, so the Server1 to Server3 setters raise their
        /// notifications so bindings re-read them.
        /// </summary>
        public string Server1PlayersInfo { get { return GetPlayersInfo(Server1); } }
        public string Server2PlayersInfo { get { return GetPlayersInfo(Server2); } }
        public string Server3PlayersInfo { get { return GetPlayersInfo(Server3); } }
        public bool BTNPressed { get { return pageModel_.BTNPressed; } set { pageModel_.BTNPressed = value; OnPropertyChanged(nameof(BTNPressed)); } }
        public Server Server1 { get { return pageModel_.server1; } set { pageModel_.server1 = value; OnPropertyChanged(nameof(Server1)); OnPropertyChanged(nameof(Server1PlayersInfo)); } }
        public Server Server2 { get { return pageModel_.server2; } set { pageModel_.server2 = value; OnPropertyChanged(nameof(Server2)); OnPropertyChanged(nameof(Server2PlayersInfo)); } }
        public Server Server3 { get { return pageModel_.server3; } set { pageModel_.server3 = value; OnPropertyChanged(nameof(Server3)); OnPropertyChanged(nameof(Server3PlayersInfo)); } }
        public bool IsUpdatedLauncher { get { return pageModel_.IsUpdatedLauncher; } set { pageModel_.IsUpdatedLauncher = value; OnPropertyChanged(nameof(IsUpdatedLauncher)); } }
        public ObservableCollection<Server> Servers { get { return _servers; } set { _servers = value; } }
        public string DownloadSpeed { get { return pageModel_._downloadSpeed; } set { pageModel_._downloadSpeed = value; OnPropertyChanged(nameof(DownloadSpeed)); } }
        /// <summary>
        /// Static, so every Backend instance shares it; VisibleTest is the bindable view of this
        /// flag.
        /// </summary>
        public static bool downloadVisible = false;
        public bool VisibleTest { get { return downloadVisible; } set { downloadVisible = value; OnPropertyChanged(nameof(VisibleTest)); } }
        public string TotalSize { get { return pageModel_.TotalSize; } set { pageModel_.TotalSize = value; OnPropertyChanged(nameof(TotalSize)); } }
        public bool IsActiveServer { get { return pageModel_.IsActiveServer; } set { pageModel_.IsActiveServer = value; OnPropertyChanged(nameof(IsActiveServer)); } }
        public double ProgressValue { get { return pageModel_._progressValue; } set { pageModel_._progressValue = value; OnPropertyChanged(nameof(ProgressValue)); } }

        public ICommand InstallCommand { get; set; }

        /// <summary>
        /// Each worker is started once in the constructor; because the handlers are async void, a
        /// worker finishes at its handler's first await and the rest of the handler continues on
        /// the thread pool.
        /// </summary>
        BackgroundWorker launcherWorker = new BackgroundWorker();
        BackgroundWorker processWorker = new BackgroundWorker();
        BackgroundWorker serverWorker = new BackgroundWorker();
        BackgroundWorker miniprotect = new BackgroundWorker();

        /// <summary>
        /// When the client executable is missing, shutdown is requested, InstallCommand stays null
        /// and no worker is started.
        /// </summary>
        public Backend(MenuCode menuCode)
        {
            this.menuCode = menuCode;
            pageModel_ = new PageModel();

            GameState = "ИГРАТЬ";
            IsActiveServer = false;
            if(!CheckingRust())
            {
                InstallCommand = new RelayCommand(InstallAndStartRust);
                miniprotect.DoWork += MiniProtect;
                miniprotect.RunWorkerAsync();
                serverWorker.DoWork += ServerParsing;
                serverWorker.RunWorkerAsync();
                launcherWorker.DoWork += CheckLauncherVersion;
                launcherWorker.RunWorkerAsync();
                processWorker.DoWork += WatchProcesses;
                processWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Returns true when RustClient.exe is missing, after showing an error and requesting
        /// shutdown; otherwise it saves the launcher folder through PatchRegedit, which later calls
        /// read back as the game folder.
        /// </summary>
        private bool CheckingRust()
        {
            string appFolderPath = AppDomain.CurrentDomain.BaseDirectory;
            string filePath = Path.Combine(appFolderPath, "RustClient.exe");
            if (!File.Exists(filePath))
            {
                MessageBox.Show("Поместите лаунчер в папку с игрой!", "Error Starting", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
                return true;
            }
            PatchRegedit.SaveFolderPathToRegistry(appFolderPath);
            return false;
        }
        /// <summary>
        /// Marshals to the UI thread; a running client gives the close label, otherwise the update
        /// or play label is chosen from IsUpdated.
        /// </summary>
        private void UpdatePlayButtonState(bool isRunning)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (isRunning) 
                {
                    GameState = "ЗАКРЫТЬ";
                }
                else
                {
                    if (!IsUpdated) 
                    {
                        GameState = "ОБНОВИТЬ";
                    }
                    else
                    { 
                        GameState = "ИГРАТЬ"; 
                    }
                }
            });
        }
        /// <summary>
        /// Downloads queued files one at a time through the shared _webClient, trying each file up
        /// to three times with a 2 second pause after each failure. Progress is the sum of bytes
        /// from finished files plus the current file's received bytes, divided by totalSize: with
        /// totalSize 10 MB, 4 MB finished and 1 MB received so far, ProgressValue is 50.
        /// </summary>
        private async Task UpdateClient(ConcurrentQueue<string> filesToUpdate, string baseFolderPath, long totalSize)
        {
            var lockObject = new object();
            // For example, 5,242,880 bytes is shown as "5.00 MB".
            TotalSize = $"{totalSize / 1024.0 / 1024:F2} MB";

            Stopwatch downloadTimer = new Stopwatch();
            long totalDownloaded = 0;
            bool downloadFailed = false;

            _webClient.DownloadProgressChanged += (s, e) =>
            {
                // The timer starts at the first progress event, so the speed ignores any time
                // before the first bytes arrive.
                if (!downloadTimer.IsRunning)
                {
                    downloadTimer.Start();
                }

                lock (lockObject)
                {
                    long currentDownloaded = e.BytesReceived;
                    long totalDownloadedSoFar = totalDownloaded + currentDownloaded;

                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        ProgressValue = (double)totalDownloadedSoFar / totalSize * 100;
                    });

                    // Bytes so far divided by elapsed seconds: 2,048,000 bytes after 10 s gives
                    // "200.00 KB/s".
                    double downloadSpeed = totalDownloadedSoFar / downloadTimer.Elapsed.TotalSeconds;
                    DownloadSpeed = $"{downloadSpeed / 1024:F2} KB/s";
                }
            };

            while (!filesToUpdate.IsEmpty)
            {
                if (filesToUpdate.TryDequeue(out string relativePath))
                {
                    string absolutePath = Path.Combine(baseFolderPath, relativePath);
                    Uri fileUri = new Uri(ConfigurationManager.AppSettings["FileServer"] + "client/" + relativePath);

                    bool downloadSuccess = false;
                    int attempts = 0;
                    // A file that fails all three attempts is left as is, and the loop moves on to
                    // the next queued file.
                    while (!downloadSuccess && attempts < 3)
                    {
                        try
                        {
                            GameState = "ОБНОВЛЕНИЕ..";
                            await _webClient.DownloadFileTaskAsync(fileUri, absolutePath);
                            downloadSuccess = true;

                            // The on-disk length is added after each success, so the next file's
                            // progress starts from this total.
                            totalDownloaded += new FileInfo(absolutePath).Length;
                        }
                        catch (Exception ex)
                        {
                            attempts++;
                            await Task.Delay(2000);
                        }
                    }
                    // One failed file marks the whole run as failed, but the remaining files are
                    // still downloaded.
                    if (!downloadSuccess)
                        downloadFailed = true;
                }
            }

            downloadTimer.Stop();

            Application.Current.Dispatcher.Invoke(() =>
            {
                ProgressValue = 100;
            });

            // IsUpdated becomes true only if every queued file downloaded.
            IsUpdated = !downloadFailed;
            VisibleTest = false;
            GameState = IsUpdated ? "ИГРАТЬ" : "ОБНОВИТЬ";
        }
        /// <summary>
        /// Fetches the manifest, which maps relative paths to an md5 and a size. Each entry is
        /// checked concurrently: a missing file, or a file whose hash differs, is queued and its
        /// size added to the total. The queued files are then downloaded. Returns at once if
        /// IsUpdated is already set or no folder is stored in the registry.
        /// </summary>
        private async Task CheckAndUpdateFilesAsync()
        {
            if (IsUpdated) return;
            try
            {

                GameState = "ПРОВЕРКА";
                var manifestData = await GetManifestDataAsync();

                string baseFolderPath = PatchRegedit.LoadFolderPathFromRegistry();
                if (string.IsNullOrEmpty(baseFolderPath))
                    return; 

                var filesToUpdate = new ConcurrentQueue<string>();

                long totalSize = 0;

                // One task runs per manifest entry. The concurrent queue and Interlocked.Add keep
                // the enqueues and the size total consistent across these tasks.
                var checkTasks = manifestData.Select(async manifestFile =>
                {
                    try
                    {
                        string fileAbsolutePath = Path.Combine(baseFolderPath, manifestFile.Key); 
                        string directoryPath = Path.GetDirectoryName(fileAbsolutePath);
                        // Creates missing parent folders so the later download has somewhere to
                        // write.
                        if (!Directory.Exists(directoryPath) && directoryPath.Length > 0)
                            Directory.CreateDirectory(directoryPath);                      

                        if (File.Exists(fileAbsolutePath))
                        {
                            string localFileMd5 = await CalculateMD5(fileAbsolutePath).ConfigureAwait(false);

                            // A manifest hash of "0" keeps an existing file whatever its content;
                            // such a file is downloaded only when it is missing.
                            if (manifestFile.Value.md5 != "0" && localFileMd5 != manifestFile.Value.md5)
                            {
                                filesToUpdate.Enqueue(manifestFile.Key); 
                                Interlocked.Add(ref totalSize, manifestFile.Value.size);
                            }
                        }
                        else
                        {
                            filesToUpdate.Enqueue(manifestFile.Key); 
                            Interlocked.Add(ref totalSize, manifestFile.Value.size);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"Ошибка обработки {manifestFile.Key}: {ex.Message}");
                    }
                });

                await Task.WhenAll(checkTasks);

                // With nothing to download, the client is marked updated without showing the
                // progress bar.
                if (!filesToUpdate.IsEmpty)
                {
                    VisibleTest = true;
                    await UpdateClient(filesToUpdate, baseFolderPath, totalSize).ConfigureAwait(false);
                }
                else
                {
                    VisibleTest = false;
                    IsUpdated = true;
                    GameState = "ИГРАТЬ";
                    return;
                }
            }
            catch (HttpRequestException httpEx)
            {
                Console.WriteLine("HTTP ошибка: " + httpEx.Message);
            }
            catch (JsonException jsonEx)
            {
                Console.WriteLine("Ошибка JSON: " + jsonEx.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Ошибка: " + ex.Message);
            }
        }
        /// <summary>
        /// Searches only the top level of the folder, matching the name without its extension and
        /// ignoring case. Returns the first match in GetFiles order, or null.
        /// </summary>
        private string FindFileInDirectory(string fileName, string directory, string searchPattern)
        {
            string[] files = Directory.GetFiles(directory, searchPattern, SearchOption.TopDirectoryOnly);
            foreach (string file in files)
            {
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(file);
                if (fileNameWithoutExtension.Equals(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    return file;
                }
            }
            return null;
        }
        /// <summary>
        /// Handler for InstallCommand. If IsUpdated is not set, it runs the file check and update.
        /// Once updated, it closes the client if it is running, or finds the client executable in
        /// the stored folder and starts it.
        /// </summary>
        private async void InstallAndStartRust(object obj)
        {
            if (PatchRegedit.LoadFolderPathFromRegistry() == null) 
                return;

            string appFolderPath = PatchRegedit.LoadFolderPathFromRegistry();
            string filePath = Path.Combine(appFolderPath, "RustClient.exe");
            if (File.Exists(filePath) && !IsUpdated) 
                await CheckAndUpdateFilesAsync();
            else if (File.Exists(filePath) && IsUpdated)
            {
                string processName = "RustClient";
                // The label is set from the current state before toggling, then refreshed again
                // after a start.
                UpdatePlayButtonState(IsProcessRunning(processName));

                if (IsProcessRunning(processName))
                {
                    KillProcess(processName);
                }
                else
                {
                    string currentDirectory = PatchRegedit.LoadFolderPathFromRegistry();
                    string exePath = FindFileInDirectory(processName, currentDirectory, "*.exe");

                    if (!string.IsNullOrEmpty(exePath))
                    {
                        try
                        {
                            Process.Start(exePath);

                            UpdatePlayButtonState(IsProcessRunning(processName));
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Ошибка при запуске игры: " + ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs once: it loads the server dictionary from the configured API, replaces the contents
        /// of Servers, and assigns the first three entries to Server1 to Server3. Because
        /// InformationServer returns an empty dictionary on error, a failed fetch clears the list
        /// while IsActiveServer stays true.
        /// </summary>
        public async void ServerParsing(object sender, DoWorkEventArgs e)
        {
            string url = ConfigurationManager.AppSettings["ApiServer"] + "servers/list";
            IsActiveServer = false;
            try
            {
                IsActiveServer = true;
                Dictionary<string, Server> servers = await InformationServer(url);

                Servers.Clear();
                foreach (var server in servers.Values)
                {
                    Servers.Add(server);
                }

                if (Servers.Count > 0)
                    Server1 = Servers[0];
                if (Servers.Count > 1)
                    Server2 = Servers[1];
                if (Servers.Count > 2)
                    Server3 = Servers[2];
            }
            catch (Exception ex)
            {
                IsActiveServer = false;
                // Ошибка при получении данных
            }
        }

        /// <summary>
        /// Every 2 seconds: if two or more launcher processes exist, it kills every process with
        /// the launcher name; otherwise, if two or more clients exist, it kills every client. It
        /// then updates IsRunning and the button label when the client's running state changes.
        /// </summary>
        private async void WatchProcesses(object sender, DoWorkEventArgs e)
        {
            string processNameToCheck = "RustClient";
            while (true)
            {
                string launcherName = "PelraRa";
                if (IsProcessRunning(launcherName) || IsProcessRunning(processNameToCheck))
                {
                    var launcherProcesses = Process.GetProcessesByName(launcherName);
                    var clientProcesses = Process.GetProcessesByName(processNameToCheck);

                    if (launcherProcesses.Length >= 2)
                    {
                        KillProcess(launcherName);
                    }
                    else if (clientProcesses.Length >= 2)
                    {
                        KillProcess(processNameToCheck);
                    }
                }

                bool currentState = IsProcessRunning(processNameToCheck);

                if (IsRunning != currentState)
                {
                    UpdatePlayButtonState(currentState);
                    IsRunning = currentState;
                }

                await Task.Delay(2000); 
            }
        }
        /// <summary>
        /// Set once by MiniProtect and reused for every status post.
        /// </summary>
        internal static string IpAddress = string.Empty;
        /// <summary>
        /// Reads the external IP once from the IpService setting, then every 2 seconds posts an
        /// online or offline status for that IP, depending on whether the client is running.
        /// </summary>
        private async void MiniProtect(object sender, DoWorkEventArgs e)
        {
            IpAddress = GetExternalIp();
            string processNameToCheck = "RustClient";
            while (true)
            {
                if (IsProcessRunning(processNameToCheck))
                {
                    SendPostRequest(IpAddress, StatusPlayer.Online);
                }
                else
                {
                    SendPostRequest(IpAddress, StatusPlayer.Offline);
                }
                await Task.Delay(2000);
            }
        }
        /// <summary>
        /// One manifest entry: md5 is compared with CalculateMD5's lowercase hex output, and size,
        /// in bytes, is added to the download total.
        /// </summary>
        public class FileData
        {
            public string md5 { get; set; }
            public int size { get; set; }
        }
        private static string GetExternalIp()
        {
            using (WebClient client = new WebClient())
            {
                return client.DownloadString(ConfigurationManager.AppSettings["IpService"]).Trim();
            }
        }
        /// <summary>
        /// Sends an empty-body POST to launcher/add/{ip} with text=True for online or text=False
        /// for offline. An empty IP sends nothing, and request errors are ignored.
        /// </summary>
        private static void SendPostRequest(string ipAddress, StatusPlayer status)
        {
            if (string.IsNullOrEmpty(ipAddress))
                return;

            switch (status)
            {
                case StatusPlayer.Offline:
                    {
                        try
                        {
                            string url = ConfigurationManager.AppSettings["ApiServer"] + "launcher/add/" + ipAddress + "?text=False";
                            using (WebClient client = new WebClient())
                                client.UploadString(url, "POST", "");
                        }
                        catch (Exception ex)
                        {
                            // Ошибка при отправке запроса
                        }
                        break;
                    }
                case StatusPlayer.Online:
                    {
                        try
                        {
                            string url = ConfigurationManager.AppSettings["ApiServer"] + "launcher/add/" + ipAddress + "?text=True";
                            using (WebClient client = new WebClient())
                                client.UploadString(url, "POST", "");
                        }
                        catch (Exception ex)
                        {
                            // Ошибка при отправке запроса
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// Compares this assembly's ProductVersion with the version in version.json; any
        /// difference, including a null web version, takes the update path. The new executable is
        /// downloaded to the temp folder, a hidden cmd process is started to replace and relaunch
        /// the launcher, and then this launcher's processes are killed.
        /// </summary>
        private async void CheckLauncherVersion(object sender, DoWorkEventArgs e)
        {
            string currentLauncherVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            string webLauncherVersion = await GetWebFileVersion();
            string launcherName = Assembly.GetExecutingAssembly().GetName().Name;

            string tempFilePath = Path.Combine(Path.GetTempPath(), $"{launcherName}_temp.exe");

            if (currentLauncherVersion != webLauncherVersion)
            {
                Uri launcherUri = new Uri(ConfigurationManager.AppSettings["FileServer"] + "launcher/" + $"{launcherName}.exe");

                try
                {
                    using (WebClient launcherClient = new WebClient())
                        await launcherClient.DownloadFileTaskAsync(launcherUri, tempFilePath);

                    MessageBox.Show("Файл загружен успешно. Завершение процесса...");

                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "cmd.exe";
                    // The 3 second timeout lets this process exit before move /Y overwrites its
                    // executable without prompting; start "" then launches it with an empty window
                    // title.
                    psi.Arguments = $"/C timeout /t 3 & move /Y \"{tempFilePath}\" \"{Assembly.GetExecutingAssembly().Location}\" & start \"\" \"{Assembly.GetExecutingAssembly().Location}\"";
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    Process.Start(psi);

                    // Kills every process named like this assembly, including the current one, so
                    // the executable file is no longer in use for the move.
                    KillProcess(launcherName);
                }
                catch (Exception ex)
                {
                    // ошибка при загрузке или замене файла
                }
            }
            else
            {
                // When the versions match, a temp file left by an earlier update is removed, and
                // the label shows the check text if the client is not yet marked updated.
                if (!string.IsNullOrEmpty(webLauncherVersion))
                {
                    if (File.Exists(tempFilePath))
                    {
                        File.Delete(tempFilePath);
                    }
                    if (!IsUpdated)
                        GameState = "ПРОВЕРИТЬ";
                }
            }
        }

    }
    /// <summary>
    /// Holds the current view and creates the Backend with itself. Its PageModel is separate from
    /// the one Backend creates, so its IsUpdated is a different value from Backend.IsUpdated.
    /// </summary>
    class MenuCode : VMBASE
    {
        public readonly PageModel pageModel_;
        public object CurrentView { get { return pageModel_.CurrentView; } set { pageModel_.CurrentView = value; OnPropertyChanged(nameof(CurrentView)); } }
        public bool IsUpdated { get { return pageModel_.IsUpdated; } set { pageModel_.IsUpdated = value; OnPropertyChanged(nameof(IsUpdated)); } }

        public MenuCode()
        {
            pageModel_ = new PageModel();
            CurrentView = new Backend(this);
            IsUpdated = false;

        }

    }
}
