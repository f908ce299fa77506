/*
 * One mod folder. Reload registers every file under it in a ModValueCache keyed by the file name
 * without extension: images as textures and as sprites, .wav/.ogg/.mp3 as audio, and every other
 * file as text under its lower-case extension. Values load on first request; meshes and materials
 * only come from the Add methods, which keep the first value registered under a name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Bitwave.Platform;
using Cysharp.Threading.Tasks;
using ModManagement.Internal;
using UnityEngine;

namespace ModManagement
{
    public class Mod : IMod
    {
        /// <summary>
        /// Holds tags as their text. AddTag keeps each text at most once.
        /// </summary>
        private readonly List<string> _tags = new List<string>();
        private readonly Dictionary<string, ModValueCache<string>> _texts = new Dictionary<string, ModValueCache<string>>();
        /// <summary>
        /// Shared answer for an extension with no files, so List, Has and Load see nothing. No
        /// loader is given and nothing is ever added to it.
        /// </summary>
        private readonly ModValueCache<string> _noTexts = new ModValueCache<string>(null);
        /// <summary>
        /// First file path found for each image key. The settings overload of LoadTexture reads the
        /// file again from here instead of using the cache.
        /// </summary>
        private readonly Dictionary<string, string> _texturePaths = new Dictionary<string, string>();
        private readonly ModValueCache<Texture2D> _textures;
        private readonly ModValueCache<UnityEngine.Sprite> _sprites;
        private readonly ModValueCache<Mesh> _meshes = new ModValueCache<Mesh>(null);
        private readonly ModValueCache<Material> _materials = new ModValueCache<Material>(null);
        private readonly ModValueCache<AudioClip> _audio = new ModValueCache<AudioClip>(Utilities.LoadAudio);

        public Mod(FileSystemPath path, ModManager.TextureSettings textureSettings)
        {
            this.path = path;
            name = Path.GetFileName(path.ToString());
            // Built here rather than at the field, because the texture loader must capture the
            // settings passed to this constructor.
            _textures = new ModValueCache<Texture2D>(FileLoader(bytes => Utilities.LoadTexture(bytes, textureSettings)));
            _sprites = new ModValueCache<UnityEngine.Sprite>(FileLoader(Utilities.LoadSprite));
        }

        public string name { get; }
        public FileSystemPath path { get; }
        public string[] tags => _tags.ToArray();

        /// <summary>
        /// Adapts a byte decoder to the loader shape the caches take: it reads the whole file at
        /// once and calls onComplete before returning.
        /// </summary>
        private static Action<string, Action<T>> FileLoader<T>(Func<byte[], T> load) =>
            (file, onComplete) => onComplete(load(File.ReadAllBytes(file)));

        /// <summary>
        /// Wraps the cache's callback in a finished task. If the callback has not run by the time
        /// cache.Load returns, such as for an unknown name, the task holds default, which is null
        /// for these reference types.
        /// </summary>
        private static UniTask<T> Load<T>(ModValueCache<T> cache, string name)
        {
            T value = default;
            cache.Load(name, x => value = x);
            return UniTask.FromResult(value);
        }

        private static void Add<T>(ModValueCache<T> cache, T value, string name)
        {
            if (!cache.Has(name))
                cache.AddValue(name, value);
        }

        /// <summary>
        /// Every cache is emptied first, so files deleted since the last reload no longer show.
        /// </summary>
        public UniTask Reload(CancellationToken cancellationToken = default)
        {
            _texts.Clear();
            _texturePaths.Clear();
            _textures.Clear();
            _sprites.Clear();
            _meshes.Clear();
            _materials.Clear();
            _audio.Clear();

            // Files in sub-folders count too, keyed only by file name. For two images with the
            // same name, _texturePaths keeps whichever GetFiles returns first, and that order is
            // not sorted.
            foreach (var file in Directory.GetFiles(path.ToString(), "*", SearchOption.AllDirectories))
            {
                if (Utilities.ShouldIgnoreFile(file))
                    continue;

                // For example, art/Knight.PNG gives key Knight and extension .png, and
                // data/knight.json gives key knight in the .json text cache.
                var key = Path.GetFileNameWithoutExtension(file);
                var extension = Path.GetExtension(file).ToLower();
                switch (extension)
                {
                    case ".png":
                    case ".jpg":
                    case ".jpeg":
                        // The same image file is registered three times: as a path, as a texture
                        // and as a sprite, and each is decoded separately on request.
                        _texturePaths.TryAdd(key, file);
                        _textures.Add(key, file);
                        _sprites.Add(key, file);
                        break;
                    case ".wav":
                    case ".ogg":
                    case ".mp3":
                        _audio.Add(key, file);
                        break;
                    // Each other extension gets its own text cache on first sight, so .json and
                    // .txt names never mix.
                    default:
                        if (!_texts.ContainsKey(extension))
                            _texts.Add(extension, new ModValueCache<string>(FileLoader(Utilities.LoadTextFile)));
                        _texts[extension].Add(key, file);
                        break;
                }
            }

            // All work is done above, so the task is already complete.
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Compares by ToString, so two objects with the same text count as one tag. Returns false
        /// for a repeat, and a null tag throws.
        /// </summary>
        public bool AddTag(object tag)
        {
            var text = tag.ToString();
            if (_tags.Contains(text))
                return false;

            _tags.Add(text);
            return true;
        }

        /// <summary>
        /// Lower-cases the lookup to match the lower-cased keys from Reload, so ".JSON" finds
        /// ".json" files.
        /// </summary>
        private ModValueCache<string> Texts(string extension) => _texts.GetValueOrDefault(extension.ToLower(), _noTexts);

        public string[] ListText(string extension) => Texts(extension).List();
        public bool HasText(string extension, string name) => Texts(extension).Has(name);
        public UniTask<string> LoadText(string extension, string name, CancellationToken cancellationToken = default) => Load(Texts(extension), name);

        public string[] ListTextures() => _textures.List();
        public bool HasTexture(string name) => _textures.Has(name);
        public UniTask<Texture2D> LoadTexture(string name, CancellationToken cancellationToken = default) => Load(_textures, name);

        /// <summary>
        /// Skips the cache and decodes the file again with the given settings, giving a new texture
        /// on each call, or null when no image has that name.
        /// </summary>
        public UniTask<Texture2D> LoadTexture(string name, ModManager.TextureSettings settings, CancellationToken cancellationToken = default) =>
            UniTask.FromResult(_texturePaths.TryGetValue(name, out var file) ? Utilities.LoadTexture(File.ReadAllBytes(file), settings) : null);

        public string[] ListMeshes() => _meshes.List();
        public bool HasMesh(string name) => _meshes.Has(name);
        public UniTask<Mesh> LoadMesh(string name, CancellationToken cancellationToken = default) => Load(_meshes, name);
        public void AddMesh(Mesh mesh, string name) => Add(_meshes, mesh, name);

        public string[] ListMaterials() => _materials.List();
        public bool HasMaterial(string name) => _materials.Has(name);
        public UniTask<Material> LoadMaterial(string name, CancellationToken cancellationToken = default) => Load(_materials, name);
        public void AddMaterial(Material material, string name) => Add(_materials, material, name);

        public string[] ListSprites() => _sprites.List();
        public bool HasSprite(string name) => _sprites.Has(name);
        public UniTask<UnityEngine.Sprite> LoadSprite(string name, CancellationToken cancellationToken = default) => Load(_sprites, name);
        public void AddSprite(UnityEngine.Sprite sprite, string name) => Add(_sprites, sprite, name);

        public string[] ListAudio() => _audio.List();
        public bool HasAudio(string name) => _audio.Has(name);
        /// <summary>
        /// Unlike the other loads, this passes the callback straight to the cache and returns the
        /// cache's bool instead of a task.
        /// </summary>
        public bool LoadAudio(string name, Action<AudioClip> onComplete) => _audio.Load(name, onComplete);
        public void AddAudio(AudioClip audio, string name) => Add(_audio, audio, name);

        /// <summary>
        /// Disposes each per-extension text cache as well as the five typed caches.
        /// </summary>
        public void Dispose()
        {
            foreach (var texts in _texts.Values)
                texts.Dispose();
            _textures.Dispose();
            _sprites.Dispose();
            _meshes.Dispose();
            _materials.Dispose();
            _audio.Dispose();
        }
    }
}
