/*
 * Keeps a single launcher process through a named mutex; a later process signals the first one and
 * gives up its own handles. On Windows the signal is a named auto-reset event, and elsewhere it is
 * a file in the temp folder whose last write time is polled. TryEnter must run first, because it
 * sets the event or file path that ListenForActivation and SignalExistingInstance depend on.
 * Release cancels polling, disposes every handle and clears all state.
 */
using System;
using System.IO;
using System.Threading;

namespace DravoNix.Launcher;

internal static class SingleInstance
{
    private const string MutexName = "DravoNix.Launcher.SingleInstance";
    private const string ActivateEventName = "DravoNix.Launcher.Activate";
    private static Mutex? _mutex;
    private static EventWaitHandle? _activate;
    private static string? _activateFile;
    private static CancellationTokenSource? _listenCts;

    public static bool TryEnter()
    {
        if (OperatingSystem.IsWindows())
        {
            // The event is opened before the mutex check, so a second process can Set the same
            // named event.
            _activate = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEventName);
        }
        else
        {
            _activateFile = Path.Combine(Path.GetTempPath(), ActivateEventName);
        }

        // isNew is true only for the process that created the mutex; holding _mutex keeps the name
        // taken.
        _mutex = new Mutex(initiallyOwned: false, MutexName, out var isNew);
        if (isNew)
        {
            return true;
        }

        SignalExistingInstance();
        Release();
        return false;
    }

    /// <summary>
    /// Слушает сигнал активации и вызывает <paramref name="activate"/> в фоновом потоке.
    /// </summary>
    public static void ListenForActivation(Action activate)
    {
        if (_activate != null)
        {
            StartWaitThread(() =>
            {
                // A local copy keeps the loop working after Release nulls the field; disposal ends
                // it through ObjectDisposedException.
                var handle = _activate;
                if (handle == null)
                {
                    return;
                }

                try
                {
                    while (true)
                    {
                        // Auto-reset means each wake consumes the signal, so several Sets before a
                        // wait give one activate call.
                        handle.WaitOne();
                        activate();
                    }
                }
                catch (ObjectDisposedException)
                {
                }
            });
            return;
        }

        if (_activateFile == null)
        {
            return;
        }

        _listenCts = new CancellationTokenSource();
        var path = _activateFile;
        var token = _listenCts.Token;
        // The baseline is taken before polling starts, so a file left from an earlier run does not
        // trigger activation.
        var lastWrite = GetWriteTime(path);
        StartWaitThread(() =>
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Waits 400 ms between checks and returns true once Release cancels, which
                    // ends the thread.
                    if (token.WaitHandle.WaitOne(400))
                    {
                        return;
                    }

                    var stamp = GetWriteTime(path);
                    // Only a newer stamp counts. For example, a missing file gives MinValue, and
                    // the first write then compares newer.
                    if (stamp <= lastWrite)
                    {
                        continue;
                    }

                    lastWrite = stamp;
                    activate();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        });
    }

    public static void Release()
    {
        try
        {
            // Each step has its own try so one failure does not skip the rest of the cleanup.
            _listenCts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _listenCts?.Dispose();
        }
        catch
        {
        }

        _listenCts = null;

        try
        {
            _activate?.Dispose();
        }
        catch
        {
        }

        try
        {
            _mutex?.Dispose();
        }
        catch
        {
        }

        _activate = null;
        _mutex = null;
        _activateFile = null;
    }

    private static void SignalExistingInstance()
    {
        try
        {
            if (_activate != null)
            {
                _activate.Set();
                return;
            }

            if (_activateFile != null)
            {
                // The content is not read; touching the file's write time is the signal.
                File.WriteAllText(_activateFile, DateTime.UtcNow.Ticks.ToString());
            }
        }
        catch
        {
        }
    }

    private static DateTime GetWriteTime(string path)
    {
        try
        {
            // MinValue for a missing or unreadable file makes any real write compare newer.
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }

    private static void StartWaitThread(ThreadStart start)
    {
        // A background thread does not keep the process alive at exit.
        var thread = new Thread(start) { IsBackground = true, Name = ActivateEventName };
        thread.Start();
    }
}
