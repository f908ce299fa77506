/*
 * Holds the mods found in one folder, one Mod per sub-folder, named by the folder. Reload(true)
 * disposes the mods it had and lists the folder anew; every reload then re-reads each mod's files.
 * The texture settings given here are the ones its mods load textures with.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Bitwave.Platform;
using Cysharp.Threading.Tasks;
using ModManagement.Internal;
using UnityEngine;

namespace ModManagement
{
    public class ModManager : IModManager
    {
        public struct TextureSettings
        {
            public FilterMode filterMode;
            public TextureWrapMode wrapMode;
            public bool useMipMaps;
            public bool useCompression;
        }

        private readonly FileSystemPath _path;
        private readonly TextureSettings _textureSettings;
        private readonly List<IMod> _mods = new List<IMod>();

        public ModManager(FileSystemPath path, TextureSettings textureSettings)
        {
            _path = path;
            _textureSettings = textureSettings;
        }

        public async UniTask Reload(bool reloadDirectory, CancellationToken cancellationToken = default)
        {
            if (reloadDirectory)
            {
                Dispose();
                _mods.Clear();
                foreach (var directory in Directory.GetDirectories(_path.ToString()))
                {
                    if (!Utilities.ShouldIgnoreFile(directory))
                        _mods.Add(new Mod(new FileSystemPath(directory), _textureSettings));
                }
            }

            foreach (var mod in _mods)
                await mod.Reload(cancellationToken);
        }

        public IReadOnlyList<IMod> mods => _mods;

        public bool HasMod(string name) => GetMod(name) != null;

        public IMod GetMod(string name) => _mods.FirstOrDefault(x => x.name == name);

        public void Dispose()
        {
            foreach (var mod in _mods)
                mod.Dispose();
        }
    }
}
