/*
 * Installs a packaged application by downloading a zip archive into a folder under the user's
 * application data, clearing that folder and extracting the archive into it. DownloadFile streams
 * the archive to disk and raises progress events. It then calls LimparDiretorio, ExtrairArquivo
 * and DeletarArquivo in that order, and the later steps run only if the earlier ones succeed.
 * Every path goes through FullPath, which is worked out on first read and then cached. Failures
 * are reported through LogEvent and return false or null rather than throwing, so callers learn
 * the outcome only from return values and log messages.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Threading.Tasks;

namespace HeliosInstaller.Worker
{
    public class Worker
    {
        public delegate void DownloadProgressEventHandler(long b);
        public delegate void LogEventHandler(string log);
        public delegate void SetProgressInfoEventHandler(string info, int limit);

        public string AppDataFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public string AppName { get; } = "Helios";
        public string AppExeName { get; } = "Helios.exe";
        public string Manufacturer { get; set; } = "Jalvatec";
        public string ProductName { get; set; } = "Helios Desktop Edition";
        /// <summary>
        /// The path is built from AppDataFolder, Manufacturer and ProductName only while the
        /// backing field is empty, so changing those three after the first read has no effect.
        /// Setting FullPath to an empty string makes the next read rebuild it.
        /// </summary>
        public string FullPath
        {
            get
            {
                if(fullPath == string.Empty)
                {
                    fullPath = System.IO.Path.Combine(AppDataFolder, Manufacturer, ProductName);
                }
                
                return fullPath;
            }

            set
            {
                fullPath = value;
            }
        }

        /// <summary>
        /// DownloadFile checks this after every chunk it reads, so setting it while StartDownload's
        /// background task runs stops the transfer. The partial file is then deleted.
        /// </summary>
        public bool bCancel;

        [System.Runtime.InteropServices.DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int Description, int ReservedValue);

        public event DownloadProgressEventHandler DownloadProgress;
        public event SetProgressInfoEventHandler SetProgressInfo;
        public event LogEventHandler LogEvent;

        public string ApiBaseAddress = "https://api.installer.example";
        public string AppID = "HDE";

        private string fullPath = "";

        public Worker() { }
        
        /// <summary>
        /// The response body is parsed straight into HwsProductSoftware. Any exception, whether
        /// from the network or from JSON parsing, is logged and the method returns null.
        /// </summary>
        public async Task<HwsProductSoftware> LoadHeliosUpdateFromApi()
        {
            try
            {
                using (HttpClient client = new HttpClient() { BaseAddress = new Uri(ApiBaseAddress) })
                {
                    var response = await client.GetAsync("public/products/hde/softwares");
                    return JsonConvert.DeserializeObject<HwsProductSoftware>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Task.Run moves the blocking stream reads of DownloadFile off the caller's thread. The
        /// result is still the bool that DownloadFile returns.
        /// </summary>
        public async Task<bool> StartDownload(string filename, string url)
        {
            try
            {                
                return await Task.Run(() => DownloadFile(filename, url));
            }
            catch(Exception e)
            {
                LogEvent?.Invoke(e.Message);
                return false;
            }
        }

        public bool DownloadFile(string filename, string url)
        {
            try
            {
                HttpWebRequest ReqFile = (HttpWebRequest)WebRequest.Create(url);

                using WebResponse rsp = ReqFile.GetResponse();

                // This value is -1 when the server sends no Content-Length.
                long fileSize = rsp.ContentLength;

                using Stream rspStream = rsp.GetResponseStream();

                if (!Directory.Exists(FullPath))
                    Directory.CreateDirectory(FullPath);

                string FileToSave = Path.Combine(FullPath, filename);

                if (File.Exists(FileToSave))
                    File.Delete(FileToSave);

                using Stream file = File.Create(FileToSave);

                LogEvent?.Invoke(ResStrings.GetString(ResStrings.baixando_arquivos));
                // The progress limit is in thousands of bytes, the same unit DownloadProgress
                // reports. For example, 2,500,000 bytes gives 2500. A missing length of -1 gives
                // -1 / 1000 = 0.
                SetProgressInfo?.Invoke(string.Format(ResStrings.GetString(ResStrings.baixando_porcentagem), filename), Convert.ToInt32(fileSize / 1000));

                byte[] cbBuffer = new byte[1024];

                int bytesSize = 0;

                // The loop ends when Read returns 0 at end of stream, or when bCancel is set. The
                // last pass writes zero bytes, which changes nothing in the file.
                do
                {
                    bytesSize = rspStream.Read(cbBuffer, 0, cbBuffer.Length);
                    file.Write(cbBuffer, 0, bytesSize);

                    // Integer division truncates, so 1,500 bytes written are reported as 1.
                    DownloadProgress?.Invoke(file.Length / 1000);

                } while (bCancel == false && bytesSize > 0);

                // The streams are closed here instead of at the end of the method. This releases
                // the archive file before it is extracted and deleted; otherwise the open handle
                // would block both steps.
                rspStream.Close();
                file.Close();

                if (bCancel)
                {
                    DeletarArquivo(FileToSave);
                    return false;
                }

                // The downloaded archive is in this list so the cleanup does not delete it before
                // it is extracted.
                string[] FilesToPreserve = new string[] { filename, "HeliosInstaller.exe", "HeliosInstaller.resources.dll", "HeliosUpdate.exe", "Helios.Settings.xml", "Helios.Settings.json" };

                bool installed = false;

                // Extraction runs only if cleanup returns true. Cleanup returns false only when
                // the directory itself cannot be listed, because failures on single entries are
                // logged and skipped.
                if (LimparDiretorio(FullPath, FilesToPreserve))
                {
                    if (ExtrairArquivo(FileToSave, FullPath))
                    {
                        DeletarArquivo(FileToSave);
                        installed = true;
                    }
                }

                // A limit of 0 with empty text resets the progress display whether or not the
                // install succeeded.
                SetProgressInfo?.Invoke("", 0);
                return installed;
            }
            catch (System.Security.SecurityException erro)
            {
                LogEvent?.Invoke(erro.Message);
                return false;
            }          
            catch (Exception erro)
            {
                LogEvent?.Invoke(erro.Message);
                return false;
            }
        }

        /// <summary>
        /// ExtractToDirectory throws if a target file already exists, which is why the folder is
        /// cleared first. An exception is logged with a formatted message and the method returns
        /// false.
        /// </summary>
        private bool ExtrairArquivo(string ZipToOpen, string ExtractToDir)
        {
            try
            {
                LogEvent?.Invoke(ResStrings.GetString(ResStrings.extraindo_arquivos));

                ZipFile.ExtractToDirectory(ZipToOpen, ExtractToDir);

                return true;
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(string.Format(ResStrings.GetString(ResStrings.extraindo_excecao), e.Message));
                return false;
            }
        }

        /// <summary>
        /// A missing file is not an error. A failed delete is logged and otherwise ignored.
        /// </summary>
        private void DeletarArquivo(string filename)
        {
            try
            {
                if (File.Exists(filename))
                    File.Delete(filename);
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(string.Format(ResStrings.GetString(ResStrings.excluindo_excecao), e.Message));
            }
        }

        /// <summary>
        /// Every subdirectory is deleted recursively, with no exceptions made. Then each top-level
        /// file is deleted unless its name is in FilesToPreserve.
        /// </summary>
        private bool LimparDiretorio(string dir, string[] FilesToPreserve)
        {
            try
            {
                SetProgressInfo?.Invoke(ResStrings.GetString(ResStrings.excluindo_diretorios), 0);
                LogEvent?.Invoke(ResStrings.GetString(ResStrings.excluindo_diretorios));

                foreach (string dr in Directory.GetDirectories(dir))
                {
                    try
                    {
                        Directory.Delete(dr, true);
                    }
                    catch (Exception e)
                    {
                        LogEvent?.Invoke(e.Message);
                    }
                }

                LogEvent?.Invoke(ResStrings.GetString(ResStrings.excluindo_arquivos));

                // The flag is reset for each file so that one preserved match does not carry over
                // to the next file.
                bool bpreserve = false;
                string Filename = "";

                foreach (string arq in Directory.GetFiles(dir))
                {
                    bpreserve = false;
                    Filename = Path.GetFileName(arq);
                    foreach (string f in FilesToPreserve)
                    {
                        // The comparison uses == on strings, so it is exact and case-sensitive:
                        // "helios.settings.json" would not match "Helios.Settings.json" and would
                        // be deleted.
                        if (Filename == f)
                        {
                            bpreserve = true;
                            break;
                        }
                    }

                    if (!bpreserve)
                    {
                        try
                        {
                            File.Delete(arq);
                        }
                        catch (Exception e)
                        {
                            LogEvent?.Invoke(e.Message);
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(string.Format(ResStrings.GetString(ResStrings.excluindo_excecao), e.Message));
                return false;
            }

        }

        /// <summary>
        /// StreamWriter creates the desktop .url file, or overwrites it if it already exists.
        /// </summary>
        public void AddShortcutToDesktop()
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ProductName + ".url")))
                {
                    string appPath = Path.Combine(FullPath, AppExeName);

                    writer.WriteLine("[InternetShortcut]");
                    writer.WriteLine("URL=file:///" + appPath);
                    writer.WriteLine("IconIndex=0");
                    string icon = appPath.Replace('\\', '/');
                    writer.WriteLine("IconFile=" + icon);
                }
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(e.Message);
            }
        }

        public void StartApp()
        {
            try
            {
                Process.Start(Path.Combine(FullPath, AppExeName));
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(e.Message);
            }
        }

        public void CloseApp()
        {
            try
            {
                // GetProcessesByName takes the name without the ".exe" extension, so AppName is
                // used here and AppExeName is not.
                Process[] localByName = Process.GetProcessesByName(AppName);
                if (localByName.Length > 0)
                {
                    foreach (Process p in localByName)
                    {
                        // A process can exit between the lookup and this point. Checking HasExited
                        // avoids killing one that has already ended.
                        if (!p.HasExited)
                        {
                            p.Kill();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogEvent?.Invoke(e.Message);
            }
        }

        /// <summary>
        /// The out parameter from wininet is ignored, and only the bool is used. Any exception,
        /// such as a failure to load the DLL, is treated as being offline.
        /// </summary>
        public static bool IsInternetConnected()
        {
            try
            {
                int Desc;
                return InternetGetConnectedState(out Desc, 0);
            }
            catch (Exception)
            {
                return false;
            }
        }

    }

    /// <summary>
    /// This is the shape of the JSON that LoadHeliosUpdateFromApi deserializes. By default
    /// Newtonsoft.Json matches property names regardless of case.
    /// </summary>
    public class HwsProductSoftware
    {
        public string ID { get; set; }
        public string Product { get; set; }
        public string Description { get; set; }
        public string VersionLst { get; set; }
        public string VersionMin { get; set; }
        public string Url { get; set; }
    }

    public class QueriesSettings
    {
        public static string BaseAddress { get; set; } = "";

        /// <summary>
        /// These settings are static and shared by the whole process. Proxy is off by default, so
        /// the address, port and credentials below are only default values.
        /// </summary>
        public static bool Proxy { get; set; } = false;
        public static string ProxyAddress { get; set; } = "127.0.0.1";
        public static int ProxyPort { get; set; } = 8080;
        public static string ProxyUser { get; set; } = string.Empty;
        public static string ProxyPwd { get; set; } = string.Empty;
    }
}
