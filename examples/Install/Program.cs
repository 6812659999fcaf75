/*
 * A console run of the whole update. It takes the API address from the first argument and an
 * optional install folder from the second, and sends the worker's log and progress events to the
 * console. It then looks up the newest release, closes the running app, downloads and installs the
 * release, adds the desktop shortcut and starts the app. It returns 1 when no release is found or
 * the download fails, and 0 otherwise.
 */
using HeliosInstaller.Worker;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Install
{
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // With no arguments, args[0] throws IndexOutOfRangeException before anything runs.
            var worker = new Worker { ApiBaseAddress = args[0] };
            if (args.Length > 1)
                worker.FullPath = args[1];

            worker.LogEvent += log => Console.WriteLine(log);
            int total = 0;
            long shown = 0;
            worker.SetProgressInfo += (info, limit) => { total = limit; Console.WriteLine(info); };
            worker.DownloadProgress += b =>
            {
                // Prints about every tenth of the total. With total 5000 the step is 500, so lines
                // appear at 500 and above, then at shown + 500. Math.Max keeps the step at 1 when
                // total is below 10 and total / 10 would be 0.
                if (total > 0 && b >= shown + Math.Max(total / 10, 1))
                {
                    shown = b;
                    Console.WriteLine(b + " de " + total + " KB");
                }
            };

            Console.WriteLine("Conectado à internet: " + (Worker.IsInternetConnected() ? "sim" : "não"));

            HwsProductSoftware update = await worker.LoadHeliosUpdateFromApi();
            if (update == null)
            {
                Console.WriteLine("Nenhuma versão encontrada.");
                return 1;
            }
            Console.WriteLine("Versão " + update.VersionLst + ": " + update.Url);

            worker.CloseApp();
            // The file name is the last segment of the URL, so ".../HDE-1.2.zip" gives
            // "HDE-1.2.zip".
            if (!await worker.StartDownload(Path.GetFileName(new Uri(update.Url).LocalPath), update.Url))
                return 1;
            worker.AddShortcutToDesktop();
            worker.StartApp();
            return 0;
        }
    }
}
