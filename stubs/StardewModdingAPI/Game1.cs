// Stand-in for the game's types, which can't be had here: only the members that FjordMail calls,
// with content read from JSON files.
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace StardewValley;

public static class Game1
{
    public static LocalizedContentManager content = null!;
    public static Farmer player = null!;

    public static List<string> mailbox => player.mailbox;

    public static void addMailForTomorrow(string mailName)
    {
        if (!player.mailForTomorrow.Contains(mailName))
            player.mailForTomorrow.Add(mailName);
    }
}

public sealed class Farmer
{
    public readonly HashSet<string> mailReceived = new();
    public readonly List<string> mailForTomorrow = new();
    public readonly List<string> mailbox = new();
}

public sealed class LocalizedContentManager
{
    private readonly string RootDirectory;

    public LocalizedContentManager(string rootDirectory) => RootDirectory = rootDirectory;

    /// <summary>Reads the asset's JSON file; a backslash in the asset name is a folder separator.</summary>
    public T Load<T>(string assetName) =>
        JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(RootDirectory, assetName.Replace('\\', '/') + ".json")))!;
}
