/*
 * xUnit tests that drive MainForm from outside, reaching its private members by reflection (the
 * authPort field, MainForm_KeyDown and the base OnFormClosing). Every test builds its form through
 * NewForm, which uses a timer to close and count any other window opened while the constructor
 * runs. The sign-in tests send HTTP GETs to the form's loopback listener and check the returned
 * page. Other tests cover F11 border toggling, hiding on close against a real exit, and rewriting
 * the embedded loader DLL only when it is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace StreamDeckNative.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// Reset by each NewForm call and raised by its timer; only the busy-port test reads it,
        /// after its second form.
        /// </summary>
        private static int dialogsClosed;

        // Builds the form as Main does; under Mono the WebView2 runtime is missing and the
        // constructor shows its error box modally, which the timer closes and counts.
        private static MainForm NewForm()
        {
            dialogsClosed = 0;
            // A Windows Forms timer only ticks while a message loop runs, such as the loop of a
            // modal box the constructor shows.
            var closer = new Timer { Interval = 200 };
            closer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    // Closes one window per tick and returns, so OpenForms is not enumerated after
                    // it changes.
                    if (!(f is MainForm)) { f.Close(); dialogsClosed++; return; }
                }
            };
            closer.Start();
            // Disposing in finally stops the closer once the constructor returns, so it never
            // closes windows a test opens later.
            try { return new MainForm("http://localhost:5600/remote.html"); }
            finally { closer.Dispose(); }
        }

        private static int AuthPort(MainForm form)
        {
            return (int)typeof(MainForm).GetField("authPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static string Get(int port, string query)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString($"http://127.0.0.1:{port}/?{query}");
            }
        }

        [Fact]
        public void SignInCallbackAnswersSuccessWithEncodedUserOrTheError()
        {
            using (var form = NewForm())
            {
                int port = AuthPort(form);
                // A span of 20 ports, the same span holdPorts walks.
                Assert.InRange(port, 56780, 56799);

                // "ana<b>" travels as ana%3Cb%3E, and the page must show it HTML-encoded.
                string ok = Get(port, "token=t1&user=" + Uri.EscapeDataString("ana<b>"));
                Assert.Contains("Sesión de Twitch Iniciada", ok);
                Assert.Contains("@ana&lt;b&gt;", ok);

                string failed = Get(port, "error=access_denied");
                Assert.Contains("No se pudo completar el inicio", failed);
                Assert.Contains("access_denied", failed);
            }
        }

        [Fact]
        public void SignInListenerSkipsABusyPortAndSaysWhenAllAreBusy()
        {
            var busy = new List<TcpListener>();
            Action<int> holdPorts = count =>
            {
                // Ports that are already taken, including ones held earlier, throw SocketException
                // and are skipped, so fewer than count listeners may be held.
                for (int port = 56780; busy.Count < count && port <= 56799; port++)
                {
                    try { var listener = new TcpListener(IPAddress.Loopback, port); listener.Start(); busy.Add(listener); }
                    catch (SocketException) { }
                }
            };
            holdPorts(1);
            try
            {
                using (var form = NewForm())
                {
                    int port = AuthPort(form);
                    // busy[0] is the lowest port this test could take.
                    Assert.NotEqual(((IPEndPoint)busy[0].LocalEndpoint).Port, port);
                    Assert.Contains("@ana", Get(port, "token=t&user=ana"));
                }

                // With every port busy the listener can't start: its error box comes before the WebView2 one
                holdPorts(20);
                using (NewForm())
                {
                    Assert.Equal(2, dialogsClosed);
                }
            }
            finally { busy.ForEach(l => l.Stop()); }
        }

        [Fact]
        public void F11MakesTheFormBorderlessAndGivesTheBorderBack()
        {
            using (var form = NewForm())
            {
                MethodInfo keyDown = typeof(MainForm).GetMethod("MainForm_KeyDown", BindingFlags.NonPublic | BindingFlags.Instance);

                keyDown.Invoke(form, new object[] { form, new KeyEventArgs(Keys.F11) });
                Assert.Equal(FormBorderStyle.None, form.FormBorderStyle);

                // A second F11 must restore the sizable border.
                keyDown.Invoke(form, new object[] { form, new KeyEventArgs(Keys.F11) });
                Assert.Equal(FormBorderStyle.Sizable, form.FormBorderStyle);
            }
        }

        [Fact]
        public void ClosingHidesToTheTrayAndRealExitEnds()
        {
            // No using block, because Close only hides the form and RealExit disposes it.
            var form = NewForm();
            form.Show();

            form.Close();
            Assert.False(form.Visible);
            Assert.False(form.IsDisposed);

            // Called directly with WindowsShutDown; Cancel is checked at the end and must still be
            // false.
            var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
            typeof(Form).GetMethod("OnFormClosing", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { shutdown });

            form.RealExit();
            Assert.True(form.IsDisposed);
            Assert.False(shutdown.Cancel);
        }

        [Fact]
        public void EmbeddedLoaderIsWrittenBackOnlyWhenMissing()
        {
            string loader = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll");
            byte[] packaged;
            using (Stream res = typeof(MainForm).Assembly.GetManifestResourceStream("WebView2Loader.dll"))
            using (var copy = new MemoryStream())
            {
                Assert.NotNull(res);
                res.CopyTo(copy);
                packaged = copy.ToArray();
            }

            // Deleting first forces EnsureEmbeddedDependencies to write; the "kept" file then
            // shows it leaves an existing file untouched.
            File.Delete(loader);
            MainForm.EnsureEmbeddedDependencies();
            Assert.Equal(packaged, File.ReadAllBytes(loader));

            File.WriteAllText(loader, "kept");
            MainForm.EnsureEmbeddedDependencies();
            Assert.Equal("kept", File.ReadAllText(loader));
            File.Delete(loader);
        }
    }
}
