/*
 * Writes mods folders to new temporary directories, from text or from the files in data/, and
 * loads them. Tests run one at a time: they share the engine's static time and the console.
 */
using Bitwave.Platform;
using ModManagement;
using UnityEngine;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModManagement.Tests
{
    public static class TestMods
    {
        public static readonly ModManager.TextureSettings Settings = new ModManager.TextureSettings
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
            useCompression = true
        };

        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        /// <summary>
        /// Writes the text, or copies the named file from data/, to root/file.
        /// </summary>
        public static string Put(string root, string file, string text = null, string data = null)
        {
            var path = Path.Combine(root, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (data != null)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", data), path);
            else
                File.WriteAllText(path, text);
            return path;
        }

        public static async Task<ModManager> Load(string root)
        {
            var manager = new ModManager(new FileSystemPath(root), Settings);
            await manager.Reload(true);
            return manager;
        }

        public static string CaptureConsole(Action action)
        {
            var console = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return writer.ToString();
        }
    }
}
