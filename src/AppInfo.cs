using System.Reflection;

namespace OhMyToken;

/// <summary>
/// 關於頁的版本文字。
/// </summary>
internal static class AppInfo
{
    /// <summary>
    /// Three parts, such as "OhMyToken 1.0.0"; the revision is always 0 and says nothing.
    /// </summary>
    public static string VersionLabel =>
        $"OhMyToken {Assembly.GetExecutingAssembly().GetName().Version?.ToString(3)}";
}
