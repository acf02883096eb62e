// Stand-in for the MailFrameworkMod module, which can't be had here: reads and writes back its
// config, and offers an API object.
using System.Text.Json;
using StardewModdingAPI;

namespace MailFrameworkMod;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
    {
        ModConfig config = helper.ReadConfig<ModConfig>();
        helper.WriteConfig(config);
        Monitor.Log($"Read config {JsonSerializer.Serialize(config)}", LogLevel.Info);
    }

    public override object? GetApi() => new MailFrameworkModApi();
}

public sealed class ModConfig
{
    public int MaxLettersPerDay { get; set; } = 3;
}

public sealed class MailFrameworkModApi
{
}
