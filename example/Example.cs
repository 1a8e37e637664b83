/*
 * Runs a synchronous update check for the product and version given as the second and third
 * arguments, and opens the download dialog when the answer is a URL. It then repeats the check
 * asynchronously and keeps the process alive until that check finishes.
 */
using System;
using System.IO;
using System.Threading;

namespace OBRODOR.Updates.Example
{
    // Runs the library's jobs against the stand-in update server: Example.exe <folder> <productId> <version>
    public static class Program
    {
        private const string Key = "SAMPLE-KEY";
        private const string Krs = "0000000000";

        [STAThread]
        public static void Main(string[] args)
        {
            // The server starts listening in its constructor, so the folder in args[0] is already
            // being served before the first check.
            CheckUpdateService checkUpdateService = new CheckUpdateService(new UpdateServer(args[0], "http://127.0.0.1:8780/"));

            string result = checkUpdateService.UpdateCheck(Key, args[2], args[1], Krs);
            Console.WriteLine("UpdateCheck: {0}", result);
            // Any other answer, such as NO_UPDATES or an empty string, skips the download.
            if (result.StartsWith("http://"))
                Console.WriteLine("Download: {0}", new FileDownloadForm(result, Path.GetFileName(result)).ShowDialog());

            checkUpdateService.CheckUpdateCompleted += r => Console.WriteLine("UpdateCheckAsync: {0}", r);
            checkUpdateService.UpdateCheckAsync(Key, args[2], args[1], Krs, false);
            // Polls every 100 ms, so Main does not return before the asynchronous result is
            // printed.
            while (checkUpdateService.IsBusy)
                Thread.Sleep(100);
        }
    }
}
