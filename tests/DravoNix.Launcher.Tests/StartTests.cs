// Start: the window's title, and a second start that signals the first and exits.
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using Xunit;

namespace DravoNix.Launcher.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void Main_window_title_names_the_running_version()
    {
        TestEnv.Fresh();
        var window = new MainWindow();
        Assert.Equal("DravoNix Launcher 1.0.0", window.Title);
        window.Close();
    }

    [Fact]
    public void Second_start_signals_the_first_and_exits()
    {
        // This process takes the single-instance slot and listens, so the launcher started below
        // is the second start.
        Assert.True(SingleInstance.TryEnter());
        using var signaled = new ManualResetEventSlim();
        SingleInstance.ListenForActivation(signaled.Set);
        try
        {
            // Runs the built launcher through dotnet. It must exit with code 0 within a minute,
            // and the activation signal must arrive within five seconds.
            using var second = Process.Start("dotnet", Path.Combine(AppContext.BaseDirectory, "DravoNix.Launcher.dll"));
            Assert.True(second.WaitForExit(60_000));
            Assert.Equal(0, second.ExitCode);
            Assert.True(signaled.Wait(5_000));
        }
        finally
        {
            // Runs in finally so the slot is freed even when an assertion fails.
            SingleInstance.Release();
        }
    }
}
