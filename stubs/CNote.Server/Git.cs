// Stand-in for the CNote server (see Program.cs): its repositories are bare clones that the git
// program makes, fetches, reads and pushes.
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace CNote.Server;

public static partial class Git
{
    [GeneratedRegex("^[0-9a-f]{40}$")] public static partial Regex Commit();
    [GeneratedRegex(@"^(?<user>[\w-]+)@(?<host>[\w.-]+):(?<port>\d+)/(?<path>.+)$")] private static partial Regex Short();

    /// <summary>The SSH remote as git takes it: ssh://user@host:port/path, or null for any other form.</summary>
    public static string? Remote(string remote) =>
        remote.StartsWith("ssh://", StringComparison.Ordinal) && Uri.TryCreate(remote, UriKind.Absolute, out _) ? remote
        : Short().Match(remote) is { Success: true } m ? $"ssh://{m.Groups["user"]}@{m.Groups["host"]}:{m.Groups["port"]}/{m.Groups["path"]}" : null;

    /// <summary>Runs git in folder; a failure answers with status and git's own message.</summary>
    public static async Task<byte[]> RunAsync(string? folder, IEnumerable<string> arguments, int status = 502, byte[]? input = null, IDictionary<string, string>? environment = null)
    {
        var start = new ProcessStartInfo("git") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, WorkingDirectory = folder ?? Path.GetTempPath() };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        start.Environment["GIT_TERMINAL_PROMPT"] = "0";
        foreach (var (key, value) in environment ?? new Dictionary<string, string>()) start.Environment[key] = value;
        using var git = Process.Start(start)!;
        var output = new MemoryStream();
        var reading = git.StandardOutput.BaseStream.CopyToAsync(output);
        var errors = git.StandardError.ReadToEndAsync();
        if (input is not null) await git.StandardInput.BaseStream.WriteAsync(input);
        git.StandardInput.Close();
        await reading; await git.WaitForExitAsync();
        if (git.ExitCode != 0) throw new Refusal(status, "git: " + (await errors).Trim());
        return output.ToArray();
    }
    public static async Task<string> TextAsync(string folder, params string[] arguments) => Encoding.UTF8.GetString(await RunAsync(folder, arguments)).Trim();

    public static async Task<string[]> PathsAsync(string folder, string commit) =>
        Encoding.UTF8.GetString(await RunAsync(folder, ["ls-tree", "-r", "-z", "--name-only", commit], 404)).Split('\0', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>Reads the head and file count after a clone, fetch or push; an empty repository has neither.</summary>
    public static async Task RefreshAsync(Repository repository)
    {
        try { repository.Head = await TextAsync(repository.Folder, "rev-parse", "--verify", "HEAD^{commit}"); }
        catch (Refusal) { repository.Head = ""; repository.FileCount = 0; return; }
        repository.FileCount = (await PathsAsync(repository.Folder, repository.Head)).Length;
    }

    public static async Task FetchAsync(Repository repository)
    {
        await RunAsync(repository.Folder, ["fetch", "--prune", "origin", "+refs/heads/*:refs/heads/*", "+refs/tags/*:refs/tags/*"]);
        await RefreshAsync(repository);
    }

    /// <summary>Commits the files on top of the branch as the remote has it and pushes that commit.</summary>
    public static async Task<string> PushAsync(Repository repository, string branch, string message, Account author, IEnumerable<(string Name, byte[] Data)> files)
    {
        await RunAsync(null, ["check-ref-format", "refs/heads/" + branch], 400);
        await FetchAsync(repository);
        string? parent = null;
        // A new branch starts from the remote's default branch, where there is one.
        foreach (var start in new[] { $"refs/heads/{branch}", "HEAD" })
            try { parent = await TextAsync(repository.Folder, "rev-parse", "--verify", start + "^{commit}"); break; } catch (Refusal) { }
        var index = Path.Combine(Path.GetTempPath(), "cnote-index-" + Guid.NewGuid());
        var environment = new Dictionary<string, string>
        {
            ["GIT_INDEX_FILE"] = index, ["GIT_AUTHOR_NAME"] = author.Name, ["GIT_AUTHOR_EMAIL"] = author.Email,
            ["GIT_COMMITTER_NAME"] = author.Name, ["GIT_COMMITTER_EMAIL"] = author.Email,
        };
        try
        {
            await RunAsync(repository.Folder, parent is null ? ["read-tree", "--empty"] : ["read-tree", parent], environment: environment);
            foreach (var (name, data) in files)
            {
                var blob = Encoding.UTF8.GetString(await RunAsync(repository.Folder, ["hash-object", "-w", "--stdin"], input: data)).Trim();
                await RunAsync(repository.Folder, ["update-index", "--add", "--cacheinfo", $"100644,{blob},{name}"], 400, environment: environment);
            }
            var tree = Encoding.UTF8.GetString(await RunAsync(repository.Folder, ["write-tree"], environment: environment)).Trim();
            string[] commitTree = parent is null ? ["commit-tree", tree, "-m", message] : ["commit-tree", tree, "-p", parent, "-m", message];
            var commit = Encoding.UTF8.GetString(await RunAsync(repository.Folder, commitTree, environment: environment)).Trim();
            await RunAsync(repository.Folder, ["push", "origin", $"{commit}:refs/heads/{branch}"]);
            await RunAsync(repository.Folder, ["update-ref", "refs/heads/" + branch, commit]);
            await RefreshAsync(repository);
            return commit;
        }
        finally { File.Delete(index); }
    }
}
