using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace OhMyToken;

/// <summary>
/// 工作列的右鍵選單點別的程式的視窗不會自己關：選單開著的時候掛一個低階滑鼠 hook，點在選單外就關掉它。
/// </summary>
sealed class MenuDismisser : IDisposable
{
    const int WH_MOUSE_LL = 14;
    const int WM_LBUTTONDOWN = 0x201, WM_RBUTTONDOWN = 0x204, WM_MBUTTONDOWN = 0x207;

    delegate nint HookProc(int code, nint message, nint data);

    [DllImport("user32.dll")]
    static extern nint SetWindowsHookEx(int id, HookProc proc, nint module, uint thread);

    [DllImport("user32.dll")]
    static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("kernel32.dll")]
    static extern nint GetModuleHandle(string? name);

    readonly ContextMenuStrip menu;
    // Held in a field so the delegate is not collected while Windows still calls it.
    readonly HookProc proc;
    nint hook;

    public MenuDismisser(ContextMenuStrip menu)
    {
        this.menu = menu;
        proc = OnMouse;
        menu.Opened += Hook;
        menu.Closed += Unhook;
    }

    void Hook(object? sender, EventArgs e)
    {
        if (hook == 0) hook = SetWindowsHookEx(WH_MOUSE_LL, proc, GetModuleHandle(null), 0);
    }

    void Unhook(object? sender, EventArgs e)
    {
        if (hook == 0) return;
        UnhookWindowsHookEx(hook);
        hook = 0;
    }

    nint OnMouse(int code, nint message, nint data)
    {
        if (code >= 0 && message is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN)
        {
            // The hook data starts with the point, in screen pixels.
            var point = new System.Drawing.Point(Marshal.ReadInt32(data), Marshal.ReadInt32(data, 4));
            // The click still goes through; the menu closes once the hook has returned, since a
            // low-level hook has to answer quickly.
            if (!menu.Bounds.Contains(point)) menu.BeginInvoke(menu.Close);
        }
        return CallNextHookEx(hook, code, message, data);
    }

    public void Dispose()
    {
        Unhook(null, EventArgs.Empty);
        menu.Opened -= Hook;
        menu.Closed -= Unhook;
    }
}
