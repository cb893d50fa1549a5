/*
 * Runs the built TELTADOR.dll through dotnet with the payment self-test arguments and checks its
 * exit code, standard error and JSON report. FindApp walks up from the test output folder to the
 * directory holding TELTADOR.slnx and searches src/TELTADOR/bin for the first TELTADOR.dll. When
 * none is found, AppFact marks every test skipped instead of failing. Run starts the app in a
 * chosen working directory and waits for it to exit.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

namespace TELTADOR.Tests;

/// <summary>
/// Runs the built app the way the README does. The app builds where its XAML compiles (Windows);
/// elsewhere these tests are skipped.
/// </summary>
public class PaymentSelfTestTests
{
    static readonly string? App = FindApp();

    static string? FindApp()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (root != null && !File.Exists(Path.Combine(root.FullName, "TELTADOR.slnx"))) root = root.Parent;
        var bin = root == null ? null : Path.Combine(root.FullName, "src", "TELTADOR", "bin");
        // Searches every subfolder, so any configuration or target framework built counts; the
        // first match is used.
        return bin != null && Directory.Exists(bin) ? Directory.GetFiles(bin, "TELTADOR.dll", SearchOption.AllDirectories).FirstOrDefault() : null;
    }

    public sealed class AppFactAttribute : FactAttribute
    {
        /// <summary>
        /// App is static, so the search runs once and every AppFact test shares the result.
        /// </summary>
        public AppFactAttribute() { if (App == null) Skip = "TELTADOR.dll is not built (its XAML compiles on Windows only)"; }
    }

    static (int Code, string Errors) Run(string directory, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardError = true, RedirectStandardOutput = true, WorkingDirectory = directory };
        info.ArgumentList.Add(App!);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard error is read to its end before waiting, so the returned text is complete.
        string errors = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, errors);
    }

    [AppFact]
    public void SelfTestPassesEveryCheck()
    {
        // Paths relative to the working directory, as a user types them.
        string directory = Directory.CreateTempSubdirectory("teltador-self-test-").FullName, report = Path.Combine(directory, "report.json");
        var (code, errors) = Run(directory, "--payment-self-test", "--data-dir", "data", "--report", "report.json");
        // The captured errors become the failure message when the exit code is not zero.
        Assert.True(code == 0, errors);
        using var result = JsonDocument.Parse(File.ReadAllText(report));
        Assert.True(result.RootElement.GetProperty("passed").GetBoolean());
        // The report must list exactly ten checks.
        Assert.Equal(10, result.RootElement.GetProperty("checks").GetArrayLength());
    }

    [AppFact]
    public void SelfTestWithoutDataDirectoryFails()
    {
        // No --data-dir is given, so the app must refuse; GetTempFileName supplies an existing
        // file as the report path.
        var (code, errors) = Run(Path.GetTempPath(), "--payment-self-test", "--report", Path.GetTempFileName());
        Assert.NotEqual(0, code);
        Assert.Contains("A disposable --data-dir is required", errors);
    }
}
