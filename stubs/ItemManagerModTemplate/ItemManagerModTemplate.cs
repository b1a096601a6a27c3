// Stand-in for SouthsilArmor 3.1.8's ItemManagerModTemplate.dll and for Valheim's ZRoutedRpc,
// neither of which any registry serves. It holds only what the patcher's Patch looks for:
// three loads of ZRoutedRpc.Everybody (one from a nested type), four "3.1.8" strings in the
// version methods, "Blackmetal" twice and "Yggdrasil" once in Awake, and one "Blackmetal"
// elsewhere that Patch must leave alone. It is not the mod and does none of its work.
using System.Collections.Generic;

public class ZRoutedRpc
{
    public static long Everybody;
}

namespace ItemManagerModTemplate
{
    public class ItemManagerModTemplatePlugin
    {
        public static readonly string ModVersion = "3.1.8";
        public static readonly string MinimumRequiredVersion = "3.1.8";

        public readonly List<string> Requirements = new List<string>();
        public long Target;

        public void Awake()
        {
            Requirements.Add("Blackmetal");
            Requirements.Add("Blackmetal");
            Requirements.Add("Yggdrasil");
            Target = ZRoutedRpc.Everybody + Broadcast.Target();
        }

        public static string DescribeMaterial() => "Blackmetal";

        public static class Broadcast
        {
            public static long Target() => ZRoutedRpc.Everybody;
        }
    }

    public static class RegisterAndCheckVersion
    {
        public static long Prefix(string peerVersion) => peerVersion == "3.1.8" ? ZRoutedRpc.Everybody : -1;
    }

    public static class RpcHandlers
    {
        public static bool RPC_ItemManagerModTemplate_Version(string version) => version == "3.1.8";
    }
}
