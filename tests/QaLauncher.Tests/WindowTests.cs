/*
 * The window's job: opened without a code, it takes the pasted link, installs the current build and
 * can play it. Needs an X display (./test runs under xvfb-run).
 */
using System;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ProjectTD.QaLauncher.Tests
{
    /// <summary>
    /// The StubFixture passed to the constructor comes from the "stub" collection.
    /// </summary>
    [Collection("stub")]
    public sealed class WindowTests
    {
        readonly StubFixture stub;
        public WindowTests(StubFixture stub) { this.stub = stub; }

        [Fact]
        public void TakesTheLinkInstallsAndPlays()
        {
            // The form receives the full join link rather than the bare code, so UseCode must take
            // the code out of the URL itself.
            string root = stub.Root(), link = "https://qa.studio.example/join?code=" + stub.Server.Issue("window", 30);
            var session = new Session(Options.Parse(new[] { "--server", stub.Server.Url, "--root", root }));
            Exception failure = null;
            bool played = false;
            // WinForms needs an STA thread running its own message loop; the flow starts in Shown,
            // after the window is on screen.
            var thread = new Thread(() =>
            {
                var form = new MainForm(session);
                form.Shown += async (s, e) =>
                {
                    try
                    {
                        await form.UseCode(link);
                        Assert.NotNull(session.Index);
                        await form.Install(session.SelectedCurrent, false);
                        form.Play();
                        played = true;
                    }
                    catch (Exception x) { failure = x; }
                    // Closing in every case ends Application.Run, so Join below returns even when
                    // a step threw.
                    form.Close();
                };
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(120000), "The window did not close.");
            // A captured failure is rethrown on the test thread, because exceptions on the UI
            // thread would not fail the test.
            if (failure != null) throw new Exception("The window's flow failed.", failure);
            Assert.True(played);
            // "Demo:2.0" is expected to appear in the saved state as "demo-2.0".
            Assert.Equal("demo-2.0", LauncherState.Load(root).InstalledBuild);
            StubFixture.AssertGameStarted(root, "demo-2.0");
        }
    }
}
