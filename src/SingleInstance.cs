using System;
using System.Threading;

// Named runtime signal instead of a config file: another launch asks the
// already-running instance to reveal its hidden overlay.
internal sealed class SingleInstance : IDisposable
{
    private readonly Mutex mutex;
    private readonly EventWaitHandle signal;
    private RegisteredWaitHandle listener;

    internal readonly bool Owner;

    internal SingleInstance(string suffix = "")
    {
        // Local\ names are per logon session. A different suffix gives an independent mutex and
        // event pair.
        mutex = new Mutex(false, "Local\\SLChatOverlay.Instance" + suffix);
        signal = new EventWaitHandle(false, EventResetMode.AutoReset,
                                     "Local\\SLChatOverlay.Show" + suffix);
        // An abandoned mutex still counts as acquired, so this launch becomes the owner.
        try { Owner = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { Owner = true; }
    }

    // The second launch may not have foreground rights. Grant only the HUD
    // owner process right to take focus when the revealed window is activated.
    internal void Signal()
    {
        // The lookup matches the exact window title.
        var owner = Native.FindWindow(null, "SL Chat Overlay");
        if (owner != IntPtr.Zero)
        {
            uint ownerProcess;
            Native.GetWindowThreadProcessId(owner, out ownerProcess);
            Native.AllowSetForegroundWindow(ownerProcess);
        }
        signal.Set();
    }

    internal void Listen(Overlay window)
    {
        // The callback runs on a pool thread for every Set, so the window work is passed to the
        // dispatcher.
        listener = ThreadPool.RegisterWaitForSingleObject(
            signal, delegate(object state, bool timedOut)
            {
                if (!window.Dispatcher.HasShutdownStarted)
                    window.Dispatcher.BeginInvoke((Action)window.BringToFront);
            }, null, -1, false);
    }

    public void Dispose()
    {
        if (listener != null) listener.Unregister(null);
        // Only the owner may release, on the thread that acquired it, or ReleaseMutex throws.
        if (Owner) mutex.ReleaseMutex();
        signal.Dispose();
        mutex.Dispose();
    }
}
