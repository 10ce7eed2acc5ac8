/*
 * Starts the desktop application after an optional self-update check. Main takes a fixed current
 * version and asks the update server named in the settings for the latest version, with a
 * three-second limit. If a newer version exists and the user agrees, the new executable is
 * downloaded to the user's Downloads folder and moved next to the running program under a
 * versioned name; the form is then not opened. In every other case, including no reply, an
 * unparsable reply or a failed download, the main form runs. NewVersion is filled by the version
 * query and read later by the prompt and the move.
 */
using System;
using System.Net.Http;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Net;
using System.Reflection;

namespace OTA
{
    public class Program
    {
        /// <summary>
        /// Set by GetLatestVersionFromServer and stays empty when the request fails or times out.
        /// </summary>
        public static string NewVersion = "";
        public static string currentVersion;
        static async Task<string> GetLatestVersionFromServer()
        {
            string latestVersion = "";
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    // 发送HTTP请求获取最新版本号
                    Task<string> latestVersionTask = client.GetStringAsync(LORVEMEX.Properties.Settings.Default.UpdateServer + "latest_version.txt");
                    Task timeoutTask = Task.Delay(TimeSpan.FromSeconds(3));
                    // The request races a 3-second delay; if the delay finishes first,
                    // latestVersion stays empty.
                    Task completedTask = await Task.WhenAny(latestVersionTask, timeoutTask);

                    if (completedTask == latestVersionTask)
                    {
                        // Result does not block here because this task has already completed; a
                        // faulted request throws into the catch.
                        latestVersion = latestVersionTask.Result;
                    }
                }

                NewVersion = latestVersion;
                return latestVersion;
            }
            catch
            {
                // Any failure, such as a network error or a bad URL, yields the empty string,
                // which Main treats as no update.
                return latestVersion;
            }
        }

        static string GetCurrentVersion()
        {
            // Fixed value that is compared against the server's reply.
            currentVersion = "2.01"; // 获取当前版本号的逻辑
            return currentVersion;
        }

        static bool IsUpdateAvailable(string currentVersion, string latestVersion)
        {
            // 比较当前版本号和最新版本号
            Version current = new Version(currentVersion);
            Version latest;
            // A reply that is not a valid version string means no update.
            if (!Version.TryParse(latestVersion, out latest))
            {
                return false;
            }

            // Version compares each part as a number, so "2.01" parses as 2.1: a reply of "2.1" is
            // not newer, while "2.10" is, since minor 10 > 1.
            return current < latest;
        }

        static bool PromptUserForUpdate()
        {
            // 弹出提示框并获取用户选择
            string message = "是否更新 V" + NewVersion + "版本?";
            DialogResult result = MessageBox.Show(message, "更新提示", MessageBoxButtons.YesNo);

            return result == DialogResult.Yes;
        }

        static bool DownloadUpdate()
        {
            using (WebClient client = new WebClient())
            {
                // 下载新版本的.exe文件到本地
                string downloadUrl = LORVEMEX.Properties.Settings.Default.UpdateServer + "RenlaRex_LINK.exe";  // 新版本exe文件的下载地址
                // Fixed download location in the current user's Downloads folder;
                // ReplaceOldExeWithNew reads the same path, so both must change together.
                string filename = "C:\\users\\" + Environment.UserName + "\\Downloads\\RenlaRex_LINK.exe"; // 下载文件的路径
                try
                {
                    client.DownloadFile(downloadUrl, filename);
                }
                catch (Exception ex)
                {
                    // Reports the error and returns false, which makes Main start the application
                    // as usual.
                    MessageBox.Show(string.Format("下载失败：{0}", ex.Message));
                    return false;
                }
            }
            return true;
        }

        static void ReplaceOldExeWithNew()
        {
            // 获取当前应用程序的路径
            Assembly assembly = Assembly.GetExecutingAssembly();
            string currentPath = assembly.Location;
            string currentDirectory = Path.GetDirectoryName(currentPath);
            // 获取新版本的.exe文件路径
            string filename = "C:\\users\\" + Environment.UserName + "\\Downloads\\RenlaRex_LINK.exe";
            // The target sits in the running assembly's directory and carries the fetched version
            // in its name.
            string newPath = (currentDirectory + "\\RenlaRex_LINK上位机_V" + NewVersion + ".exe");

            // 删除旧版本的.exe文件
            if (File.Exists(newPath))
            {
                // An existing file with this name is removed first, because File.Move throws when
                // the destination exists.
                File.Delete(newPath);
            }

            // Because newPath is already absolute, Path.Combine returns it unchanged, so the
            // download is moved into the application's directory rather than renamed inside
            // Downloads.
            try
            {
                // 判断文件是否存在
                if (File.Exists(filename))
                {
                    // 获取文件所在的目录路径
                    string directory = Path.GetDirectoryName(filename);

                    // 获取重命名后的完整文件路径
                    string newFilePath = Path.Combine(directory, newPath);

                    // 重命名文件
                    File.Move(filename, newFilePath);

                    // The new program is not launched; the message tells the user to open it by
                    // hand.
                    MessageBox.Show("最新版本已经下载至原路径，请自行打开新的软件");
                }
                else
                {
                    MessageBox.Show("文件不存在！");
                }
            }
            catch (Exception ex)
            {
                // Move failures, such as a locked or inaccessible file, are only reported.
                MessageBox.Show(string.Format("文件重命名失败：{0}", ex.Message));
            }
        }

        static void RunApplication()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, otherwise WinForms throws.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }

        /// <summary>
        /// WinForms and MessageBox need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // 获取当前版本号
            string currentVersion = GetCurrentVersion();
            // 获取最新版本号
            Task<string> getversion = GetLatestVersionFromServer();
            // Blocks Main until the version query ends, which its three-second limit keeps short.
            string latestVersion = getversion.Result;
            if (latestVersion != "")
            {
                // 检查是否有可用的更新
                if (IsUpdateAvailable(currentVersion, latestVersion))
                {
                    // 提示用户是否更新
                    if (PromptUserForUpdate())
                    {
                        // 下载新版本，下载失败就启动应用程序
                        if (DownloadUpdate())
                        {
                            // 替换旧的.exe文件为新版本
                            ReplaceOldExeWithNew();
                        }
                        else
                        {
                            // A failed download falls back to running the current version.
                            RunApplication();
                        }
                    }
                    else
                    {
                        // The user declined, so the current version starts.
                        RunApplication();
                    }
                }
                else
                {
                    // 启动应用程序
                    RunApplication();
                }
            }
            else
            {
                // 启动应用程序
                RunApplication();
            }
        }
    }
}
