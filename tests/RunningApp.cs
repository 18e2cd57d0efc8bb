using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // one window and one port 7734 at a time

namespace ObdeRa.UI.Tests;

/// <summary>
/// The program started through its entry point, as on a real start. Mono's WinForms marshals await
/// continuations through its first UI thread only, so every start runs on that one thread.
/// </summary>
internal sealed class RunningApp : IDisposable
{
    private static readonly BlockingCollection<Action> Starts = new();
    private readonly ManualResetEventSlim _exited = new();
    public MainForm Form { get; private set; }

    static RunningApp()
    {
        var ui = new Thread(() => { foreach (var start in Starts.GetConsumingEnumerable()) start(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    public RunningApp()
    {
        Starts.Add(() =>
        {
            try { typeof(MainForm).Assembly.EntryPoint.Invoke(null, null); }
            finally { _exited.Set(); }
        });
        WaitFor(() => (Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.Visible)) != null);
    }

    public T On<T>(Func<T> read) => (T)Form.Invoke(read);

    public string View => On(() => Form.Controls.OfType<WebView2>().SingleOrDefault()?.Text);

    public NotifyIcon Tray =>
        (NotifyIcon)typeof(MainForm).GetField("_tray", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

    public void ClickTray(string item) => On(() =>
    {
        Tray.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == item).PerformClick();
        return 0;
    });

    /// <summary>True once the program's message loop has ended.</summary>
    public bool Exited => _exited.Wait(5000);

    public static void WaitFor(Func<bool> condition, int ms = 10000)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.ElapsedMilliseconds < ms, "timed out");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        if (!Form.IsDisposed) ClickTray("Quit");
        Assert.True(Exited);
    }
}
