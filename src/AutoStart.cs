using Microsoft.Win32;

namespace OhMyToken;

/// <summary>
/// 登入時自動啟動：目前使用者的 Run 機碼裡放一個值，內容是加了引號的執行檔路徑。
/// </summary>
internal static class AutoStart
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ValueName = "OhMyToken";

    /// <summary>
    /// Quoted, so a path with spaces still starts this program.
    /// </summary>
    static string Command => $"\"{Environment.ProcessPath}\"";

    /// <summary>
    /// Only a value that starts this very executable counts; one left by a moved copy does not.
    /// </summary>
    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        return string.Equals(key?.GetValue(ValueName) as string, Command, StringComparison.OrdinalIgnoreCase);
    }

    public static void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(ValueName, Command);
        else key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
