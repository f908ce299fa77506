/*
 * Builds a SpriteFrame from one JSON object, giving a rate, UV rectangle and trigger name. A
 * missing rate defaults to 1 and a missing trigger to an empty string, neither of them logged. UV
 * problems are logged with the frame index.
 */
using System;
using System.Linq;
using Halak;
using Unity.Mathematics;

namespace ModManagement.Sprite
{
    public static class SpriteFrameGenerator
    {
        public static SpriteFrame Generate(int index, JValue value, Action<string> logErrorMethod = null, Action<string> logInfoMethod = null)
        {
            void MyErrorLogMethod(string message)
            {
                logErrorMethod?.Invoke($", Frame {index} {message}");
            }

            logInfoMethod?.Invoke($"Generating frame: {value.Serialize(2)}");

            var rateNode = value["rate"];
            // A missing rate becomes 1, the same default used for animations.
            var rate = rateNode.ToSingle(1f);

            var uvNode = value["uv"];
            var uv = int4.zero;
            if (uvNode == JValue.Null)
            {
                MyErrorLogMethod("missing its uv node");
            }
            else
            {
                // Entries that cannot be read as integers become 0 but still count toward the
                // four.
                var uvArray = uvNode.Array().Select(x => x.ToInt32(0)).ToArray();
                if (uvArray.Length != 4)
                {
                    // For example, [0, 0, 32] is reported here, and the UV stays all zeros.
                    MyErrorLogMethod("does not have exactly 4 entries in its uv node");
                }
                else
                {
                    uv = new(uvArray[0], uvArray[1], uvArray[2], uvArray[3]);
                }
            }

            var triggerNode = value["trigger"];
            // An empty trigger is the default when the node is absent.
            var trigger = triggerNode.ToUnescapedString(string.Empty);

            return new SpriteFrame()
            {
                rate = rate,
                uv = uv,
                trigger = trigger
            };
        }
    }
}
