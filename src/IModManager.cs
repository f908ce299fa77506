/*
 * Holds the list of loaded mods, looks one up by name, and reloads them, with a flag for whether
 * to reload the directory too.
 */
using Bitwave.Platform;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Threading;

namespace ModManagement
{
    public interface IModManager : System.IDisposable
    {
        UniTask Reload(bool reloadDirectory, CancellationToken cancellationToken = default);

        IReadOnlyList<IMod> mods { get; }
        bool HasMod(string name);
        IMod GetMod(string name);
    }
}
