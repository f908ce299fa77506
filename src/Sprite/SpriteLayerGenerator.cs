/*
 * Turns one layer node of a sprite definition into a SpriteLayer, handing each subLayer and
 * animation entry, with its index, to its own generator. Also builds the names under which frame
 * sprites are stored.
 */
using Halak;
using System;
using System.Linq;

namespace ModManagement.Sprite
{
    public static class SpriteLayerGenerator
    {
        public static SpriteLayer Generate(JValue value, Action<string> logErrorMethod = null, Action<string> logInfoMethod = null)
        {
            logInfoMethod?.Invoke($"Generating layer: {value.Serialize(2)}");

            var nameNode = value["name"];
            // The name is read first so that every later error for this layer, including those
            // from its sublayers and animations, is prefixed with it.
            var name = nameNode.ToUnescapedString("unknown name");

            void MyErrorLogMethod(string message)
            {
                logErrorMethod?.Invoke($"Layer {name} {message}");
            }

            var tags = value["tags"].Array().Select(x => x.ToUnescapedString("")).ToArray();

            var subLayerNode = value["subLayers"];
            // An absent node leaves an empty array and is logged; an empty array is logged with
            // its own message.
            var subLayers = new SpriteSubLayer[0];

            if (subLayerNode == JValue.Null)
            {
                MyErrorLogMethod($"is missing its subLayers node");
            }
            else
            {
                subLayers = subLayerNode.Array().Select((x, i) => SpriteSubLayerGenerator.Generate(i, x, MyErrorLogMethod, logInfoMethod)).ToArray();

                if (subLayers.Length == 0)
                {
                    MyErrorLogMethod($"has no subLayers");
                }
            }

            var animationNode = value["animations"];
            var animations = new SpriteAnimation[0];

            if (animationNode == JValue.Null)
            {
                MyErrorLogMethod($"is missing its animation node");
            }
            else
            {
                animations = animationNode.Array().Select((x, i) => SpriteAnimationGenerator.Generate(i, x, MyErrorLogMethod, logInfoMethod)).ToArray();

                if (animations.Length == 0)
                {
                    MyErrorLogMethod($"has no animations");
                }
            }

            return new SpriteLayer
            {
                name = name,
                tags = tags,
                subLayers = subLayers,
                animations = animations
            };
        }

        /// <summary>
        /// Joins model, layer, animation, sublayer index and frame index with dots; "bat", "wing",
        /// "fly", 0 and 2 give "bat.wing.fly.0.2".
        /// </summary>
        public static string GenerateMeshName(this SpriteLayer layer, string modelName, string animationName, int subLayer, int frame)
        {
            return $"{modelName}.{layer.name}.{animationName}.{subLayer}.{frame}";
        }
    }
}
