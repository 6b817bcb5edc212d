/*
 * Static helpers shared by the launcher: finding and killing processes by name, reading local and
 * remote file sizes, formatting player counts, fetching the launcher version, server list and
 * client manifest from configured URLs, and hashing local files in the same lowercase hex form the
 * manifest uses. HideServer converts a bool binding into a Visibility value.
 */
using Newtonsoft.Json;
using PelraRa.Main.PageVM;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using static PelraRa.Main.Backend;

namespace PelraRa.Main.PageMD
{
    class Helper
    {

        /// <summary>
        /// Takes a process name without the ".exe" extension.
        /// </summary>
        public static bool IsProcessRunning(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            return processes.Length > 0;
        }
        /// <summary>
        /// Sends a HEAD request; returns 0 on a failed status or a missing Content-Length, so an
        /// empty file and an unknown size look the same to callers.
        /// </summary>
        public static async Task<long> GetFileSizeURL(Uri fileUri)
        {
            using (var httpClient = new HttpClient())
            using (var request = new HttpRequestMessage(HttpMethod.Head, fileUri))
            using (var response = await httpClient.SendAsync(request))
            {
                if (response.IsSuccessStatusCode)
                {
                    if (response.Content.Headers.ContentLength.HasValue)
                    {
                        return response.Content.Headers.ContentLength.Value;
                    }
                }
            }
            return 0;
        }
        /// <summary>
        /// Kills every process with that name, including the calling process if the name matches.
        /// </summary>
        public static void KillProcess(string processName)
        {
            Process[] processes = Process.GetProcessesByName(processName);

            foreach (var process in processes)
            {
                process.Kill();
            }
        }
        public static long GetFileSize(string filePath)
        {
            if (File.Exists(filePath))
            {
                return new FileInfo(filePath).Length;
            }
            return 0;
        }
        /// <summary>
        /// Players "12" and MaxPlayers "100" give "12/100"; an inactive server gives the off text,
        /// and null gives an empty string.
        /// </summary>
        public static string GetPlayersInfo(Server server)
        {
            if (server == null)
                return string.Empty;

            if (!server.Active)
                return "Выключен";

            return server.Players + "/" + server.MaxPlayers;
        }
        public enum StatusPlayer
        {
            Offline,
            Online
        }

        /// <summary>
        /// Returns null when the JSON has no "version" key; network and parse errors reach the
        /// caller.
        /// </summary>
        public static async Task<string> GetWebFileVersion()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                string webfile = ConfigurationManager.AppSettings["FileServer"] + "launcher/version.json";
                string json = await httpClient.GetStringAsync(webfile);
                var versionData = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);

                if (versionData != null && versionData.ContainsKey("version"))
                {
                    return versionData["version"];
                }
                return null;
            }
        }
        /// <summary>
        /// The download runs synchronously inside this async method, so the caller blocks until it
        /// completes; any error yields an empty dictionary.
        /// </summary>
        public static async Task<Dictionary<string, Server>> InformationServer(string url)
        {
            try
            {
                using (WebClient client = new WebClient())
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, Server>>(client.DownloadString(url));
                }
            }
            catch (Exception ex)
            {
                // Возвращаем пустой список серверов в случае ошибки
                return new Dictionary<string, Server>();
            }
        }

        /// <summary>
        /// Keys are file paths relative to the client folder; fetch and parse errors reach
        /// CheckAndUpdateFilesAsync's catches.
        /// </summary>
        public static async Task<Dictionary<string, FileData>> GetManifestDataAsync()
        {
            using (HttpClient httpClient = new HttpClient())
            {
                string url = ConfigurationManager.AppSettings["FileServer"] + "client/manifest.json";
                string json = await httpClient.GetStringAsync(url);
                return JsonConvert.DeserializeObject<Dictionary<string, FileData>>(json);
            }
        }
        /// <summary>
        /// Hashes on the thread pool and returns 32 lowercase hex characters without dashes; a
        /// missing file gives an empty string.
        /// </summary>
        public static async Task<string> CalculateMD5(string filePath)
        {
            if (File.Exists(filePath))
            {
                using (MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(filePath))
                    {
                        byte[] hash = await Task.Run(() => md5.ComputeHash(stream));
                        return BitConverter.ToString(hash).Replace("-", "").ToLower();
                    }
                }
            }
            else
            {
                return string.Empty;
            }
        }

    }
    /// <summary>
    /// True maps to Visible; false or any non-bool value maps to Hidden, which keeps the element's
    /// layout space. Binding is one-way only.
    /// </summary>
    public class HideServer : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool isVisible)
            {
                return isVisible ? Visibility.Visible : Visibility.Hidden;
            }
            return Visibility.Hidden;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
    
}
