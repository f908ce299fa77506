/*
 * Describes a loaded mod as a named set of assets. Each asset kind (text by extension, textures,
 * meshes, materials, sprites and audio) is reached by name through List, Has and Load members. The
 * Add members register assets built at run time under a name. SpriteGenerator uses them to store
 * its per-sublayer materials and per-frame sprites back into the mod it read from.
 */
using Bitwave.Platform;
using Cysharp.Threading.Tasks;
using System;
using System.Threading;
using UnityEngine;

namespace ModManagement
{
    public interface IMod : IDisposable
    {
        string name { get; }
        FileSystemPath path { get; }
        string[] tags { get; }

        UniTask Reload(CancellationToken cancellationToken = default);

        bool AddTag(object tag);

        string[] ListText(string extension);
        bool HasText(string extension, string name);
        /// <summary>
        /// SpriteGenerator calls this with ".json" and the bare sprite name.
        /// </summary>
        UniTask<string> LoadText(string extension, string name, CancellationToken cancellationToken = default);

        string[] ListTextures();
        bool HasTexture(string name);
        UniTask<Texture2D> LoadTexture(string name, CancellationToken cancellationToken = default);
        UniTask<Texture2D> LoadTexture(string name, ModManager.TextureSettings settings, CancellationToken cancellationToken = default);

        string[] ListMeshes();
        bool HasMesh(string name);
        UniTask<Mesh> LoadMesh(string name, CancellationToken cancellationToken = default);
        void AddMesh(Mesh mesh, string name);

        string[] ListMaterials();
        bool HasMaterial(string name);
        UniTask<Material> LoadMaterial(string name, CancellationToken cancellationToken = default);
        void AddMaterial(Material material, string name);

        string[] ListSprites();
        bool HasSprite(string name);
        UniTask<UnityEngine.Sprite> LoadSprite(string name, CancellationToken cancellationToken = default);
        void AddSprite(UnityEngine.Sprite sprite, string name);

        string[] ListAudio();
        bool HasAudio(string name);
        /// <summary>
        /// Unlike the other loaders, this reports through a callback and returns a bool rather than
        /// a task.
        /// </summary>
        bool LoadAudio(string name, Action<AudioClip> onComplete);

        void AddAudio(AudioClip audio, string name);
    }
}
