/*
 * Reads one sublayer node into a SpriteSubLayer with its material, texture and tags. A missing
 * texture falls back to "unknown" and a missing material to "default".
 */
using Halak;
using System;
using System.Linq;

namespace ModManagement.Sprite
{
    public static class SpriteSubLayerGenerator
    {
        public static SpriteSubLayer Generate(int index, JValue value, Action<string> logErrorMethod = null, Action<string> logInfoMethod = null)
        {
            void MyErrorLogMethod(string message)
            {
                // The prefix begins with a comma because it is appended after the layer prefix,
                // giving "Layer body , SubLayer 0 ...".
                logErrorMethod?.Invoke($", SubLayer {index} {message}");
            }

            logInfoMethod?.Invoke($"Generating subLayer: {value.Serialize(2)}");

            var textureNode = value["texture"];
            var texture = textureNode.ToUnescapedString("unknown");

            if (textureNode == JValue.Null)
            {
                MyErrorLogMethod($"is missing its {nameof(texture)} node");
            }

            var materialNode = value["material"];
            // A missing material is reported only as info, since "default" is the value
            // GenerateMaterials treats as the default material.
            var material = materialNode.ToUnescapedString("default");

            if (materialNode == JValue.Null)
            {
                logInfoMethod?.Invoke($"is missing its {nameof(material)} node and will revert to default");
            }

            var tags = value["tags"].Array().Select(x => x.ToUnescapedString("")).ToArray();

            return new SpriteSubLayer
            {
                material = material,
                texture = texture,
                tags = tags
            };
        }
    }
}
