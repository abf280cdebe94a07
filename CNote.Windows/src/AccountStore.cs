using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Security.Credentials;

namespace CNote.Windows;

/// <summary>
/// The signed-in account of this Windows user.
/// </summary>
public sealed record AccountProfile(string Server, string UserId, string Name);

/// <summary>
/// Keeps the profile as JSON under Root and its token in Windows' Credential Locker
/// (PasswordVault), never as plain text; a missing or unreadable entry reads as null.
/// </summary>
public static class AccountStore
{
    const string Resource = "CNote";
    public static string Root { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CNote");
    static string ProfileFile => Path.Combine(Root, "account.json");
    static string Key(AccountProfile profile) => profile.UserId + "@" + profile.Server;

    public static AccountProfile? Load()
    {
        try { return JsonSerializer.Deserialize<AccountProfile>(File.ReadAllText(ProfileFile)); }
        catch (Exception error) when (error is IOException or JsonException) { return null; }
    }

    public static string? Token(AccountProfile profile)
    {
        try { var credential = new PasswordVault().Retrieve(Resource, Key(profile)); credential.RetrievePassword(); return credential.Password; }
        catch (COMException) { return null; }
    }

    public static void Save(AccountProfile profile, string token)
    {
        Directory.CreateDirectory(Root);
        new PasswordVault().Add(new PasswordCredential(Resource, Key(profile), token));
        File.WriteAllText(ProfileFile, JsonSerializer.Serialize(profile));
    }

    public static void Forget(AccountProfile profile)
    {
        try { var vault = new PasswordVault(); vault.Remove(vault.Retrieve(Resource, Key(profile))); }
        catch (COMException) { }
        File.Delete(ProfileFile);
    }
}
