using System.Windows.Forms;

namespace OhMyToken;

static class Program
{
    /// <summary>
    /// Reload starts the new process before the old one has left its message loop, so a restart
    /// waits this long for the old one to let go of the mutex.
    /// </summary>
    static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(10);

    [STAThread]
    static void Main(string[] args)
    {
        // 同時只跑一份：第二份直接結束，不會多出第二個圖示。
        using var mutex = new Mutex(false, @"Local\OhMyToken");
        bool owned;
        try
        {
            owned = mutex.WaitOne(args.Contains("--restart") ? RestartWait : TimeSpan.Zero);
        }
        catch (AbandonedMutexException)
        {
            // The last owner ended without releasing it, so the mutex is ours now.
            owned = true;
        }
        if (!owned) return;
        // The popups scale by their own DeviceDpi, which needs per-monitor awareness.
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp());
        mutex.ReleaseMutex();
    }
}
