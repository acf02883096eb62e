// Stand-in for the MailServicesMod module, which can't be had here: looks up the framework's API
// and says whether it found it, in its own translations.
using MailFrameworkMod;
using StardewModdingAPI;

namespace MailServicesMod;

public sealed class ModEntry : Mod
{
    public override void Entry(IModHelper helper)
    {
        var api = helper.ModRegistry.GetApi<MailFrameworkModApi>("DIGUS.MailFrameworkMod");
        Monitor.Log(helper.Translation.Get(api is null ? "framework.missing" : "framework.found").ToString(), LogLevel.Info);
    }
}
