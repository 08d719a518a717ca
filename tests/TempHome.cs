namespace OhMyToken.Tests;

/// <summary>
/// The tests that change HOME, and with it the data folder and where claude.exe is looked for.
/// </summary>
[CollectionDefinition("Home", DisableParallelization = true)]
public class HomeCollection;

/// <summary>
/// An empty temporary HOME for one test; the variables it changes come back on Dispose.
/// </summary>
sealed class TempHome : IDisposable
{
    static readonly string[] Variables = ["HOME", "XDG_DATA_HOME", "CLAUDE_USAGE_FILE"];

    readonly Dictionary<string, string?> saved = Variables.ToDictionary(v => v, Environment.GetEnvironmentVariable);

    public string Root { get; } = Directory.CreateTempSubdirectory("ohmytoken-").FullName;

    /// <summary>The usage text that the claude stand-in answers /usage with, once written.</summary>
    public string UsageFile => Path.Combine(Root, "usage.txt");

    public TempHome()
    {
        // A real home has its data folder; GetFolderPath answers "" for one that does not exist.
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("CLAUDE_USAGE_FILE", UsageFile);
    }

    /// <summary>
    /// Puts the stand-in where the program looks first: ~/.local/bin/claude.exe, with its run bit.
    /// </summary>
    public void InstallClaude()
    {
        var bin = Directory.CreateDirectory(Path.Combine(Root, ".local", "bin")).FullName;
        var target = Path.Combine(bin, "claude.exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "claude"), target);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    public void Dispose()
    {
        foreach (var (name, value) in saved) Environment.SetEnvironmentVariable(name, value);
        Directory.Delete(Root, recursive: true);
    }
}
