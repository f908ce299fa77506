/*
 * Turns raw file bytes into text, textures and sprites, and loads audio clips from disk
 * asynchronously through UnityWebRequest. LoadSprite builds on LoadTexture with fixed settings,
 * while the audio loader reports its result through a callback instead of returning it. A path
 * filter marks files that should be skipped.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Halak;
using UnityEngine;
using UnityEngine.Networking;

namespace ModManagement.Internal
{
    public static class Utilities
    {
        public static string LoadTextFile(byte[] bytes) => Encoding.UTF8.GetString(bytes);

        ///<summary>This method is editor compatible.</summary>
        public static Texture2D LoadTexture(byte[] bytes, ModManager.TextureSettings settings)
        {
            // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, settings.useMipMaps);
            tex.LoadImage(bytes);
            tex.Apply(settings.useMipMaps);

            tex.filterMode = settings.filterMode;
            tex.wrapMode = settings.wrapMode;

            // Compression needs both sides to be multiples of 4: 64x64 is compressed, while 64x30
            // only logs a warning and stays uncompressed.
            bool isDivisibleBy4 = tex.width % 4 == 0 && tex.height % 4 == 0;
            if (settings.useCompression)
            {
                if (isDivisibleBy4)
                {
                    tex.Compress(true);
                }
                else
                {
                    Debug.LogWarningFormat("Texture is not a multiple of 4 ({0}x{1}) and cannot be compressed as specified in the settings", tex.width, tex.height);
                }
            }

            return tex;
        }

        ///<summary>This method is editor compatible.</summary>
        public static UnityEngine.Sprite LoadSprite(byte[] bytes)
        {
            var tex = LoadTexture(bytes, new ModManager.TextureSettings()
            {
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMaps = false,
                useCompression = true
            });

            // The rectangle covers the whole texture, and the pivot (0.5, 0.5) sits at its centre.
            return UnityEngine.Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), Vector2.one * 0.5f);
        }

        ///<summary>This method is editor compatible.</summary>
        public static void LoadAudio(string path, Action<AudioClip> onComplete)
        {
            AudioType GetAudioType(string extension)
            {
                switch (extension)
                {
                    case ".wav": return AudioType.WAV;
                    case ".ogg": return AudioType.OGGVORBIS;
                    case ".mp3": return AudioType.MPEG;
                    default: return AudioType.UNKNOWN;
                }
            }

            // The extension is lowercased first, so "clip.OGG" and "clip.ogg" both map to
            // OGGVORBIS.
            var audioType = GetAudioType(Path.GetExtension(path).ToLower());
            if (audioType == AudioType.UNKNOWN)
            {
                // For unsupported extensions the callback runs synchronously, before this method
                // returns.
                onComplete?.Invoke(null);
                return;
            }

            // The path is turned into a local file URL so that the multimedia web request can read
            // it.
            var request = UnityWebRequestMultimedia.GetAudioClip($"file://{path}", audioType);
            request.SendWebRequest().completed += _ =>
            {
                if (request.result == UnityWebRequest.Result.Success)
                {
                    onComplete?.Invoke(DownloadHandlerAudioClip.GetContent(request));
                }
                else
                {
                    onComplete?.Invoke(null);
                }

                // The request is disposed only after the callback has run, so the clip is taken
                // out before the handler goes away.
                request.Dispose();
            };
        }

        private static readonly string[] IGNORED_FILE_COMPS =
        {
            "DS_Store",
            "_MACOSX"
        };

        /// <summary>
        /// Matching is by substring anywhere in the path, so both a ".DS_Store" file and anything
        /// inside a "__MACOSX" folder are ignored.
        /// </summary>
        public static bool ShouldIgnoreFile(string path)
        {
            foreach (var comp in IGNORED_FILE_COMPS)
            {
                if (path.Contains(comp))
                    return true;
            }

            return false;
        }
    }
}
