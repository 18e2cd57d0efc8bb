using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ObdeRa.Stubs;
using Xunit;

namespace ObdeRa.UI.Tests;

public class MainFormTests
{
    private const string Splash = "Starting the protection engine…";

    [Fact]
    public void StartOpensTheWindow()
    {
        using var app = new RunningApp();
        Assert.Equal("ObdeRa", app.On(() => app.Form.Text));
    }

    [Fact]
    public void CloseHidesToTrayAndOpenShowsAgain()
    {
        using var app = new RunningApp();
        app.On(() => { app.Form.Close(); return 0; });
        Assert.False(app.On(() => app.Form.Visible));
        Assert.False(app.Form.IsDisposed);
        app.ClickTray("Open ObdeRa");
        Assert.True(app.On(() => app.Form.Visible));
    }

    [Fact]
    public void QuitExitsForReal()
    {
        using var app = new RunningApp();
        app.ClickTray("Quit");
        Assert.True(app.Exited);
        Assert.True(app.Form.IsDisposed);
        Assert.False(app.Tray.Visible);
    }

    [Fact]
    public void SplashThenDashboardOnceTheGuardianAnswers()
    {
        using var app = new RunningApp();
        RunningApp.WaitFor(() => app.View == "RankShield\n" + Splash);
        using var guardian = new Guardian();
        guardian.Start();
        RunningApp.WaitFor(() => app.View == "Findings\nNo findings.");
    }

    [Fact]
    public void FailedDashboardPutsTheSplashBackAndPollsOn()
    {
        // Status answers, the dashboard itself fails.
        using var server = new HttpListener();
        server.Prefixes.Add("http://127.0.0.1:7734/");
        server.Start();
        int statusHits = 0, pageHits = 0;
        _ = Task.Run(() =>
        {
            while (server.IsListening)
            {
                var ctx = server.GetContext();
                var status = ctx.Request.Url.AbsolutePath == "/api/status";
                Interlocked.Increment(ref status ? ref statusHits : ref pageHits);
                ctx.Response.StatusCode = status ? 200 : 500;
                ctx.Response.Close();
            }
        });

        using var app = new RunningApp();
        // A second status poll comes only after the failed dashboard restarted the polling.
        RunningApp.WaitFor(() => statusHits >= 2 && pageHits >= 1 && app.View.EndsWith(Splash));
    }

    [Fact]
    public void ViewThatCannotStartShowsRetryAndAClickRetries()
    {
        // The per-user data folder would have to be made under a file, so the view can't start.
        var blocker = Path.GetTempFileName();
        var dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(blocker, "data"));
        try
        {
            using var app = new RunningApp();
            Label Retry() => app.On(() => app.Form.Controls.OfType<Label>().SingleOrDefault());
            RunningApp.WaitFor(() => Retry()?.Text.Contains("The display couldn't start on this device.") == true);
            Assert.Null(app.View);

            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "obdera-data"));
            app.On(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Retry(), new object[] { EventArgs.Empty }));
            RunningApp.WaitFor(() => app.View?.EndsWith(Splash) == true);
            Assert.Null(Retry());
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            File.Delete(blocker);
        }
    }
}
