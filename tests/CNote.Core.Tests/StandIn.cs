/*
 * Starts the built server as a child process on a free loopback port, and prepares a bare Git
 * repository for it to reach. xUnit creates one instance per test class through IClassFixture,
 * runs InitializeAsync before the tests and DisposeAsync after them. The Git setup must finish
 * before the server starts, because the server's environment points the fixed ssh remote at the
 * temp folder. The helpers sign in, create workspaces and open authenticated sockets the way the
 * app does.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CNote.Core.Tests;

/// <summary>
/// Starts the server stand-in of stubs/CNote.Server on a free loopback port, with two accounts
/// and a local Git repository that ssh://git@localhost:22/code.git reaches through git's own
/// url.insteadOf.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    public const string Remote = "ssh://git@localhost:22/code.git";
    /// <summary>
    /// One temp folder holds the working clone and the bare code.git for the whole fixture;
    /// DisposeAsync deletes it.
    /// </summary>
    readonly string repos = Directory.CreateTempSubdirectory("cnote-repos-").FullName;
    Process? server;
    public Uri Address { get; private set; } = null!;
    /// <summary>
    /// The commit id of the single commit, so tests can compare heads and pin directives.
    /// </summary>
    public string Head { get; private set; } = "";

    /// <summary>
    /// Runs git in the given folder. It throws with git's error text when the exit code is not
    /// zero, and otherwise returns the trimmed standard output.
    /// </summary>
    static string Git(string folder, params string[] arguments)
    {
        var start = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var git = Process.Start(start)!;
        // Output is read fully before waiting, so a full pipe can't hold git up.
        var output = git.StandardOutput.ReadToEnd(); git.WaitForExit();
        if (git.ExitCode != 0) throw new InvalidOperationException(git.StandardError.ReadToEnd());
        return output.Trim();
    }

    public async Task InitializeAsync()
    {
        var work = Path.Combine(repos, "work");
        Directory.CreateDirectory(work);
        Git(work, "init", "-q", "-b", "main");
        Directory.CreateDirectory(Path.Combine(work, "src"));
        File.WriteAllText(Path.Combine(work, "src", "a.cs"), string.Join("\r\n", Enumerable.Range(1, 20).Select(i => $"line {i}")));
        Git(work, "add", ".");
        Git(work, "-c", "user.name=Test", "-c", "user.email=test@example.com", "commit", "-q", "-m", "First");
        Head = Git(work, "rev-parse", "HEAD");
        // The bare clone at {repos}/code.git is what the rewritten remote points to.
        Git(repos, "clone", "-q", "--bare", "work", "code.git");

        var build = new DirectoryInfo(AppContext.BaseDirectory); // tests/CNote.Core.Tests/bin/<configuration>/net10.0/
        // Climbs five levels from net10.0, past the configuration, bin, the test project and
        // tests, to the solution root. build.Parent.Name then picks the server build with the same
        // configuration.
        var root = build.Parent!.Parent!.Parent!.Parent!.Parent!.FullName;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Path.Combine(root, "stubs", "CNote.Server", "bin", build.Parent.Name, "net10.0", "CNote.Server.dll"),
            "--urls", "http://127.0.0.1:0", "--user", "ada@example.com:secret:Ada", "--user", "bob@example.com:pw:Bob" })
            start.ArgumentList.Add(argument);
        start.Environment["GIT_CONFIG_COUNT"] = "1";
        start.Environment["GIT_CONFIG_KEY_0"] = $"url.{repos}/.insteadOf";
        start.Environment["GIT_CONFIG_VALUE_0"] = "ssh://git@localhost:22/";
        server = Process.Start(start)!;
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        // Reads log lines until ASP.NET Core's "Now listening on:" line. Each read times out after
        // 30 seconds, and output ending first leaves Address unset.
        while (await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)) is { } line)
            if (Regex.Match(line, @"Now listening on: (http://\S+)") is { Success: true } match) { Address = new Uri(match.Groups[1].Value); break; }
        if (Address is null) throw new InvalidOperationException("The stand-in did not start");
        // Keeps draining standard output so the server never blocks on a full pipe.
        _ = server.StandardOutput.ReadToEndAsync();
    }

    public Task DisposeAsync()
    {
        // Kill(true) also ends any child processes, such as git runs started by the server.
        server?.Kill(true);
        Directory.Delete(repos, true);
        return Task.CompletedTask;
    }

    /// <summary>Discovers and signs in, as the app's sign-in does.</summary>
    public async Task<ApiClient> SignInAsync(string email = "ada@example.com", string password = "secret")
    {
        var api = new ApiClient(Address);
        await api.DiscoverAsync();
        await api.LoginAsync(email, password);
        return api;
    }

    /// <summary>A new workspace, made as the app's "New workspace" makes it.</summary>
    public static async Task<Workspace> WorkspaceAsync(ApiClient api)
    {
        await api.RequestAsync<JsonElement>(HttpMethod.Post, "workspaces", new { name = "Team " + Guid.NewGuid() });
        // The last workspace in the list is taken as the one just made.
        return (await api.WorkspacesAsync()).Last();
    }

    /// <summary>A socket connected and authenticated, with the events it receives.</summary>
    public async Task<(SocketTransport Socket, List<(string Name, JsonElement Payload)> Events)> ConnectAsync(string token)
    {
        var socket = new SocketTransport(Address, token);
        var events = new List<(string, JsonElement)>();
        // Continuations run asynchronously, so the test doesn't resume on the socket's event
        // thread.
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Events arrive from the socket's loop, so additions to the list are locked.
        socket.Event += (name, payload) => { lock (events) events.Add((name, payload)); if (name == "connected") connected.TrySetResult(); };
        var running = socket.RunAsync(CancellationToken.None);
        // Waits up to 15 seconds for either the "connected" event or RunAsync ending. If RunAsync
        // ended first, awaiting it rethrows its failure, such as a refused token.
        await Task.WhenAny(connected.Task, running).WaitAsync(TimeSpan.FromSeconds(15));
        await (running.IsCompleted ? running : connected.Task);
        return (socket, events);
    }
}
