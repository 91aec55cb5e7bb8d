// Stand-in for BepInEx's Paths (BepInEx): the folders of the game and of BepInEx, set by the Chainloader.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        internal static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }

        // Plug-ins created without Chainloader.Initialize use the working folder as the game root.
        internal static void EnsureSet()
        {
            if (GameRootPath == null) SetRoot(Directory.GetCurrentDirectory());
        }
    }
}
