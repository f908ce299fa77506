/*
 * Exposes a generated sprite object: its name, root GameObject, animation control, and lookups of
 * child objects by material or tag. SpriteGenerator.Generate returns its SpriteBehavior through
 * this interface, with two string callbacks for triggers and completion.
 */
using UnityEngine;

namespace ModManagement.Sprite
{
    public interface ISpriteBehavior : System.IDisposable
    {
        string Name { get; }
        GameObject ParentGameObject { get; }

        System.Action<string> OnAnimationTrigger { get; set; }
        System.Action<string> OnAnimationComplete { get; set; }

        bool HasAnimation(string name); 
        void PlayAnimation(string name);
        void PlayAnimation();
        void StopAnimation();

        GameObject[] GetGameObjectsWithMaterial(string materialName);
        GameObject[] GetTaggedGameObjects(string tag);

        bool IsPlaying { get; }
        bool IsFlipped { get; set; }
        float Alpha { get; set; }
        string Current { get; }
    }
}
