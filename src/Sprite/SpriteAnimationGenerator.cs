/*
 * Builds a SpriteAnimation from one JSON object, falling back to defaults for any missing name,
 * play mode, rate or frames node and logging each gap. Each frame is delegated to
 * SpriteFrameGenerator along with a wrapped logger. As a result, frame errors carry both the
 * animation prefix and the frame prefix.
 */
using System;
using System.Linq;
using Halak;

namespace ModManagement.Sprite
{
    public static class SpriteAnimationGenerator
    {
        public static SpriteAnimation Generate(int index, JValue value, Action<string> logErrorMethod = null, Action<string> logInfoMethod = null)
        {
            logInfoMethod?.Invoke($"Generating animation: {value.Serialize(2)}");

            var nameNode = value["name"];
            // Without a name node the name becomes "unknown name", and that label also appears in
            // the error prefix.
            var name = nameNode.ToUnescapedString("unknown name");

            void MyLogErrorMethod(string message)
            {
                // Messages are prefixed with the name and the position in the parent array, for
                // example ", Animation walk (2) missing its rate node".
                logErrorMethod?.Invoke($", Animation {name} ({index}) {message}");
            }

            if(nameNode == JValue.Null) MyLogErrorMethod("missing its name node");
            
            var playModeNode = value["playMode"];
            // The defaults are "LOOP" for the play mode and 1 for the rate.
            var playMode = playModeNode.ToUnescapedString("LOOP");
            if(playModeNode == JValue.Null) MyLogErrorMethod("missing its play mode node");
            
            var rateNode = value["rate"];
            var rate = rateNode.ToSingle(1f);
            if(rateNode == JValue.Null) MyLogErrorMethod("missing its rate node");

            var frameNodes = value["frames"];
            // A missing frames node leaves an empty frame array instead of null.
            var frames = new SpriteFrame[0];
            if (frameNodes == JValue.Null)
            {
                MyLogErrorMethod("is missing its frames node");
            }
            else
            {
                // The frame index passed on is its position in the frames array, starting at 0.
                frames = frameNodes.Array().Select((x, i) => SpriteFrameGenerator.Generate(i, x, MyLogErrorMethod, logInfoMethod)).ToArray();
                if (frames.Length == 0) MyLogErrorMethod("has no frames");
            }

            return new SpriteAnimation()
            {
                name = name,
                playMode = playMode,
                rate = rate,
                frames = frames
            };
        }
    }
}
