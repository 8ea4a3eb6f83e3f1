/*
 * Runs the command-line front end two ways. It calls the in-process parser `CliArguments`
 * directly, and it launches the built CLI assembly as a child `dotnet` process through `RunCli`.
 * It then checks the exit code, standard output and the JSON error written to standard error.
 */
using System.Diagnostics;
using TalsaRio.Backup.Cli;

namespace TalsaRio.Backup.Tests;

public class CliTests
{
    [Fact]
    public void Arguments_ReadTheCommandOptionsAndFlags()
    {
        // The first token becomes the command, and each "--name" takes the following token as its
        // value. "--upload" is followed by another option, so it is a bare flag.
        var args = CliArguments.Parse(["backup", "--server", @"localhost\SQL", "--upload", "--output", "C:\\out"]);

        Assert.Equal("backup", args.Command);
        Assert.Equal(@"localhost\SQL", args.Require("server"));
        Assert.True(args.Has("upload"));
        // A flag counts for `Has` but has no value, so `Get` returns null for it, just as it does
        // for an option that was never given.
        Assert.Null(args.Get("upload"));
        Assert.Null(args.Get("database"));
        // The message from `Require` names the missing option with its "--" prefix.
        Assert.Contains("--database", Assert.Throws<ArgumentException>(() => args.Require("database")).Message);
        // An empty argument list falls back to the "help" command. A lone "--help" is read as a
        // flag.
        Assert.Equal("help", CliArguments.Parse([]).Command);
        Assert.True(CliArguments.Parse(["--help"]).Has("help"));
    }

    /// <summary>
    /// Expects the built `TalsaRio.Backup.Cli.dll` to sit beside the test assembly in
    /// `AppContext.BaseDirectory`.
    /// </summary>
    private static (int ExitCode, string Output, string Error) RunCli(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TalsaRio.Backup.Cli.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        // Standard output is drained asynchronously while standard error is read to its end. This
        // way neither redirected pipe can fill up and stall the child process before it exits.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    [Fact]
    public void Program_PrintsHelp_AndAnswersOtherCommandsWithItsWindowsCheck()
    {
        var help = RunCli("help");
        Assert.Equal(0, help.ExitCode);
        Assert.Contains("restore-in-place", help.Output);

        // The assertions below expect a host where the CLI's platform check fails. On such a host
        // `backup` exits with 1 and writes a JSON object to standard error, with "ok" false and an
        // error code of "PlatformNotSupportedException".
        var backup = RunCli("backup", "--server", "localhost", "--database", "Sales", "--output", Path.GetTempPath());
        Assert.Equal(1, backup.ExitCode);
        using var json = System.Text.Json.JsonDocument.Parse(backup.Error);
        Assert.False(json.RootElement.GetProperty("ok").GetBoolean());
        Assert.Equal("PlatformNotSupportedException", json.RootElement.GetProperty("error").GetProperty("code").GetString());
    }
}
