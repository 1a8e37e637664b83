/*
 * Tests CheckUpdateService with a fake service that records its arguments, and tests
 * FileDownloadForm against a local HTTP server. RecordingService returns whatever its Answer
 * delegate gives at call time. TestServer picks a free loopback port and can pause partway through
 * a response until Release is set. Each dialog runs on its own STA thread through OnThread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using OBRODOR.Updates;
using Xunit;

namespace OBRODOR.Updates.Tests
{
    public class UpdatesTests
    {
        /// <summary>
        /// UpdateCheck throws, so only calls that go through UpdateCheckPity get an answer.
        /// </summary>
        private class RecordingService : IUpdateService
        {
            /// <summary>
            /// Answer is read on every call, so a test can swap it between checks, as the async
            /// test does to make the second check fail.
            /// </summary>
            public Func<string> Answer;
            public string[] Got;

            public string UpdateCheck(string key, string version, string productId)
            {
                throw new NotSupportedException();
            }

            public string UpdateCheckPity(string key, string version, string productId, string krs)
            {
                this.Got = new[] { key, version, productId, krs };
                return this.Answer();
            }
        }

        // Serves body at Url; with holdAt above zero it sends that many bytes, then waits for Release.
        private class TestServer : IDisposable
        {
            private HttpListener listener = new HttpListener();
            public ManualResetEvent Release = new ManualResetEvent(false);
            public string Url;

            public TestServer(byte[] body, int holdAt)
            {
                // Binding to port 0 lets the system choose a free port. The probe is stopped at
                // once so that HttpListener can take that port.
                TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                string prefix = string.Format("http://127.0.0.1:{0}/", ((IPEndPoint)probe.LocalEndpoint).Port);
                probe.Stop();
                this.Url = prefix + "file.bin";
                listener.Prefixes.Add(prefix);
                listener.Start();
                // Each request is served on its own background thread, so a response that is being
                // held does not block the accept loop.
                Background(() =>
                {
                    // Dispose closes the listener, so GetContext throws; Background swallows the
                    // exception, which ends this loop.
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        Background(() => Serve(context, body, holdAt));
                    }
                });
            }

            private void Serve(HttpListenerContext context, byte[] body, int holdAt)
            {
                context.Response.ContentLength64 = body.Length;
                Stream output = context.Response.OutputStream;
                // With holdAt 100000 and a 300000-byte body, the first 100000 bytes are flushed,
                // the thread waits for Release, and then the remaining 200000 bytes follow. With
                // holdAt 0 it writes nothing here and sends the whole body below.
                output.Write(body, 0, holdAt);
                output.Flush();
                if (holdAt > 0)
                    Release.WaitOne();
                output.Write(body, holdAt, body.Length - holdAt);
                output.Close();
            }

            private static void Background(ThreadStart work)
            {
                // An unhandled exception on any thread would end the test process, so failures
                // from a closed listener or a dropped client are swallowed here.
                new Thread(() => { try { work(); } catch (Exception) { } }) { IsBackground = true }.Start();
            }

            public void Dispose()
            {
                // Release is set before the listener closes, so a Serve thread that is still
                // holding finishes instead of waiting forever.
                Release.Set();
                listener.Close();
            }
        }

        [Fact]
        public void UpdateCheckReturnsServiceAnswerAndPassesValuesInPlace()
        {
            RecordingService service = new RecordingService { Answer = () => "http://host/demo-2.0.txt" };

            // The arguments are given in the order key, version, productId, krs. Got checks that
            // they reach UpdateCheckPity in that same order.
            string result = new CheckUpdateService(service).UpdateCheck("key", "1.0", "demo", "krs");

            Assert.Equal("http://host/demo-2.0.txt", result);
            Assert.Equal(new[] { "key", "1.0", "demo", "krs" }, service.Got);
        }

        [Fact]
        public void UpdateCheckAsyncIsBusyUntilCompletedAndBringsEmptyOnError()
        {
            ManualResetEvent gate = new ManualResetEvent(false);
            // The gate keeps the service call from returning, so IsBusy can be checked while the
            // check is still running.
            RecordingService service = new RecordingService { Answer = () => { gate.WaitOne(); return "NO_UPDATES"; } };
            CheckUpdateService check = new CheckUpdateService(service);
            string result = null;
            ManualResetEvent completed = new ManualResetEvent(false);
            check.CheckUpdateCompleted += r => { result = r; completed.Set(); };

            check.UpdateCheckAsync("key", "1.0", "demo", "krs", false);
            Assert.True(check.IsBusy);
            gate.Set();
            Assert.True(completed.WaitOne(10000));
            Assert.Equal("NO_UPDATES", result);
            // IsBusy may clear only after the handler has run, so the test polls for up to 10 s
            // instead of asserting at once.
            Assert.True(SpinWait.SpinUntil(() => !check.IsBusy, 10000));

            // A WebException thrown by the service must reach the handler as an empty string, not
            // as an exception.
            service.Answer = () => { throw new WebException("offline"); };
            completed.Reset();
            check.UpdateCheckAsync("key", "1.0", "demo", "krs", false);
            Assert.True(completed.WaitOne(10000));
            Assert.Equal("", result);
        }

        [Fact]
        public void DownloadWritesServedBytesAndEndsOkOnlyWhenItSucceeds()
        {
            // Multiplying by 7 and truncating to a byte gives a varying pattern, so bytes written
            // in the wrong place would fail the equality check.
            byte[] body = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7)).ToArray();
            string path = Path.GetTempFileName();
            using (TestServer server = new TestServer(body, 0))
            {
                // The second download can't create its file; under Mono both dialogs must share one thread.
                string missingFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "file.bin");
                // The first download targets an existing temp file. The second targets a file
                // inside a randomly named folder that was never created.
                DialogResult[] results = OnThread(() => new[] { new FileDownloadForm(server.Url, path).ShowDialog(), new FileDownloadForm(server.Url, missingFolder).ShowDialog() });

                // Only the completed download ends with OK; the one that could not create its file
                // ends with Cancel.
                Assert.Equal(new[] { DialogResult.OK, DialogResult.Cancel }, results);
                Assert.Equal(body, File.ReadAllBytes(path));
            }
            File.Delete(path);
        }

        [Fact]
        public void CancelLinkStopsDownloadAndDeletesPartialFile()
        {
            byte[] body = new byte[300000];
            // The file does not exist yet, so its later appearance shows that the download created
            // it.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            using (TestServer server = new TestServer(body, 100000))
            {
                DialogResult result = OnThread(() =>
                {
                    FileDownloadForm form = new FileDownloadForm(server.Url, path);
                    // The cancel link is found by its control name, so this test depends on the
                    // name llCancel.
                    Control link = form.Controls["llCancel"];
                    new Thread(() =>
                    {
                        // Bytes in the file mean the server has sent its first 100000 and is
                        // holding, so the cancel lands mid-download.
                        SpinWait.SpinUntil(() => File.Exists(path) && new FileInfo(path).Length > 0, 10000);
                        // OnClick is protected, so it is called through reflection. BeginInvoke
                        // runs it on the dialog's own thread.
                        form.BeginInvoke(new Action(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { EventArgs.Empty })));
                    }) { IsBackground = true }.Start();
                    return form.ShowDialog();
                });

                Assert.Equal(DialogResult.Cancel, result);
                Assert.False(File.Exists(path));
            }
        }

        /// <summary>
        /// WinForms dialogs need an STA thread. The 30 s Join makes a hung dialog fail the test
        /// instead of blocking the run.
        /// </summary>
        private static T OnThread<T>(Func<T> work)
        {
            T result = default(T);
            Thread thread = new Thread(() => result = work());
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(30000));
            return result;
        }
    }
}
