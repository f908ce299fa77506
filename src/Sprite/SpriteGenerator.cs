/*
 * Builds a playable sprite object from a mod's JSON sprite definition. Generate reads the text and
 * turns its layers into Sprite data through SpriteLayerGenerator. GenerateMaterials then clones a
 * material per sublayer carrying that sublayer's texture, and GenerateMeshes cuts one Unity sprite
 * per sublayer and animation frame; both register their results in the mod by name. After that, a
 * new GameObject is given a SpriteBehavior and set up with the mod and the parsed data. Missing
 * nodes are logged rather than thrown, and fall back to defaults.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Linq;
using System.Threading;
using UnityEngine;
using Halak;

namespace ModManagement.Sprite
{
    public static class SpriteGenerator
    {
        public static async UniTask<ISpriteBehavior> Generate(IMod mod, string spriteName, Material defaultMaterial, float pixelsPerUnit, bool logErrors = true, bool logInfo = false, CancellationToken cancellationToken = default)
        {
            // Warnings appear only when logErrors is set, and each one is prefixed with the mod
            // and sprite names, so a sublayer error reads like "Mod m, Sprite s Layer body ,
            // SubLayer 0 is missing its texture node".
            void MyErrorLogMethod(string message)
            {
                if (logErrors)
                {
                    Debug.LogWarning($"Mod {mod.name}, Sprite {spriteName} {message}");
                }
            }

            void MyInfoMethod(string message)
            {
                if (logInfo)
                {
                    Debug.Log($"Mod {mod.name}, Sprite {spriteName} {message}");
                }
            }

            var spriteJson = await mod.LoadText(".json", spriteName, cancellationToken);
            var spriteData = JValue.Parse(spriteJson);

            var typeNode = spriteData["type"];
            // A missing type is only logged; the value becomes "unknown" and generation goes on.
            var type = typeNode.ToUnescapedString("unknown");

            if (typeNode == JValue.Null)
            {
                MyErrorLogMethod($"is missing its {nameof(type)} node");
            }

            var versionNode = spriteData["version"];
            var version = versionNode.ToUnescapedString("unknown");

            if (versionNode == JValue.Null)
            {
                MyErrorLogMethod($"is missing its {nameof(version)} node");
            }

            var scaleNode = spriteData["scale"];
            // Scale defaults to 1 when the node is absent and is only stored on the Sprite here.
            var scale = scaleNode.ToSingle(1);

            var layerNodes = spriteData["layers"];
            // Starts empty, so a missing layers node still yields a sprite with no layers, and
            // then no materials or sprites are generated.
            var layers = new SpriteLayer[0];

            if (layerNodes == JValue.Null)
            {
                MyErrorLogMethod("is missing its layers node");
            }
            else
            {
                // Each layer gets the sprite-level logger, so its messages also gain the mod and
                // sprite prefix.
                layers = layerNodes.Array().Select(x => SpriteLayerGenerator.Generate(x, MyErrorLogMethod, MyInfoMethod))
                    .ToArray();

                if (layers.Length == 0)
                {
                    MyErrorLogMethod($"has no {nameof(layers)}");
                }
            }

            var generatedSprite = new Sprite
            {
                type = type,
                version = version,
                name = spriteName,
                scale = scale,
                layers = layers
            };

            // Materials and sprites are added to the mod before Setup is awaited, so they are
            // present under their generated names when the behavior is set up.
            await GenerateMaterials(mod, generatedSprite, defaultMaterial, MyErrorLogMethod, MyInfoMethod, cancellationToken);
            await GenerateMeshes(mod, generatedSprite, pixelsPerUnit, MyErrorLogMethod, MyInfoMethod, cancellationToken);

            var go = new GameObject();
            var behavior = go.AddComponent<SpriteBehavior>();

            await behavior.Setup(mod, generatedSprite);

            return behavior;
        }

        /// <summary>
        /// Each sublayer gets its own cloned material named "material.texture", for example
        /// "default.body". Cloning keeps the mainTexture assignment off the shared default material
        /// and off the mod's loaded material.
        /// </summary>
        private static async UniTask GenerateMaterials(IMod mod, Sprite sprite, Material defaultMaterial, Action<string> logErrorMethod = null, Action<string> logInfoMethod = null, CancellationToken cancellationToken = default)
        {
            foreach (var layer in sprite.layers)
            {
                foreach (var subLayer in layer.subLayers)
                {
                    var material = defaultMaterial;

                    // Any name other than "default", compared after lowercasing, is loaded from
                    // the mod; a missing one is logged, but the load is still attempted.
                    if (string.IsNullOrEmpty(subLayer.material) || subLayer.material.ToLower() != "default")
                    {
                        if (!mod.HasMaterial(subLayer.material))
                        {
                            logErrorMethod?.Invoke($"does not contain a default material called {subLayer.material}");
                        }

                        material = await mod.LoadMaterial(subLayer.material, cancellationToken);
                    }

                    if (!mod.HasTexture(subLayer.texture))
                    {
                        logErrorMethod?.Invoke($"does not contain a texture called {subLayer.texture}");
                    }

                    var generatedMaterial = UnityEngine.Object.Instantiate(material);
                    generatedMaterial.name = $"{subLayer.material}.{subLayer.texture}";
                    generatedMaterial.mainTexture = await mod.LoadTexture(subLayer.texture, cancellationToken);
                    mod.AddMaterial(generatedMaterial, generatedMaterial.name); 
                }
            }
        }

        /// <summary>
        /// Each sublayer's texture is loaded once and cut for every frame of every animation in its
        /// layer, because frames belong to the layer and are shared by its sublayers. Each result
        /// is registered as model.layer.animation.subLayer.frame, such as "hero.body.walk.1.3".
        /// </summary>
        private static async UniTask GenerateMeshes(IMod mod, Sprite sprite, float pixelsPerUnit, Action<string> logErrorMethod = null, Action<string> logInfoMethod = null, CancellationToken cancellationToken = default)
        {
            foreach (var layer in sprite.layers)
            {
                for (var subLayerIndex = 0; subLayerIndex < layer.subLayers.Length; ++subLayerIndex)
                {
                    var subLayer = layer.subLayers[subLayerIndex];

                    if (!mod.HasTexture(subLayer.texture))
                    {
                        logErrorMethod?.Invoke($"does not contain a texture called {subLayer.texture}");
                    }

                    var texture = await mod.LoadTexture(subLayer.texture, cancellationToken);

                    foreach (var animation in layer.animations)
                    {
                        for (var frameIndex = 0; frameIndex < animation.frames.Length; ++frameIndex)
                        {
                            var frame = animation.frames[frameIndex];
                            // The frame uv is x, y, width, height in pixels with y measured from
                            // the top; Unity rects start at the bottom, so y is flipped. With
                            // texture height 256, y 64 and height 32 the rect starts at 160.
                            var subLayerSprite = UnityEngine.Sprite.Create(texture,
                                new Rect(frame.uv.x, texture.height - frame.uv.y - frame.uv.w, frame.uv.z, frame.uv.w),
                                new Vector2(0.5f, 0f),
                                pixelsPerUnit);

                            // The pivot given above is the bottom centre of the frame, the same
                            // origin SpriteMeshGenerator uses for its quads.
                            mod.AddSprite(subLayerSprite, layer.GenerateMeshName(sprite.name, animation.name, subLayerIndex, frameIndex));
                        }
                    }
                   
                }
            }
        }

        /// <summary>
        /// Wraps a whole texture as one sprite pivoted at its centre; a null texture gives a
        /// zero-sized rect.
        /// </summary>
        public static UnityEngine.Sprite ConvertTextureToSprite(Texture2D texture, int pixelsPerUnit)
        {
            var textureWidth = texture != null ? texture.width : 0;
            var textureHeight = texture != null ? texture.height : 0;

            return UnityEngine.Sprite.Create(texture, new Rect(0, 0, textureWidth, textureHeight), new Vector2(0.5f, 0.5f), pixelsPerUnit);
        }
    }
}
