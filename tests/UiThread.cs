using System.Threading;
using EvviRio;

// One UI thread and one home for all tests: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>One WinForms thread for the tests, set as the app's Ui.Anchor as MainForm's is.</summary>
static class UiThread
{
    static readonly Lazy<Control> Anchor = new(() =>
    {
        Control? anchor = null;
        var ready = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            anchor = new Control();
            anchor.CreateControl();
            _ = anchor.Handle;
            Ui.Anchor = anchor;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        ready.Wait();
        return anchor!;
    });

    public static T Run<T>(Func<T> f) => (T)Anchor.Value.Invoke(f);

    public static void Run(Action a) => Anchor.Value.Invoke(a);

    /// <summary>Starts the work on the UI thread and waits for its task there.</summary>
    public static T Await<T>(Func<Task<T>> f, int seconds = 60)
    {
        var task = Run(f);
        if (!task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("UI work did not finish");
        return task.Result;
    }

    /// <summary>A loopback port that is free now, for a server a test starts.</summary>
    public static int FreePort()
    {
        var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        l.Start();
        var port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Runs xdotool (a minute at most), for a test that types into another process's window.</summary>
    public static void Xdotool(string args)
    {
        using var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("timeout", "60 xdotool " + args) { UseShellExecute = false })!;
        p.WaitForExit();
    }

    /// <summary>Waits until the condition, checked on the UI thread, holds.</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 30, string what = "condition")
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > until) throw new TimeoutException("timed out waiting for " + what);
            Thread.Sleep(100);
        }
    }
}
