/*
 * Holds sprite data in two forms. Sprite, SpriteLayer, SpriteSubLayer, SpriteAnimation and
 * SpriteFrame mirror the parsed JSON definition, while Animation and AnimationFrame hold ready
 * Unity sprites for SpriteSubLayerAnimator.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace ModManagement.Sprite
{
    public struct Animation
    {
        public string name;
        public float rate;
        public AnimationFrame[] frames;
        /// <summary>
        /// "LOOP", "STOP", or the name of the animation to play after this one.
        /// </summary>
        public string playMode;
    }

    public struct AnimationFrame
    {
        public UnityEngine.Sprite sprite;
        public float rate;
        public string trigger;
    }
    
    [Serializable]
    public struct Sprite
    {
        public string type;
        public string version;
        public string name;
        public float scale;
        public SpriteLayer[] layers;
    }

    [Serializable]
    public struct SpriteLayer
    {
        public string name;
        public string[] tags;
        public SpriteSubLayer[] subLayers;
        public SpriteAnimation[] animations;
    }

    [Serializable]
    public struct SpriteSubLayer
    {
        public string material;
        public string texture;
        public string[] tags;
    }
    
    [Serializable]
    public struct SpriteAnimation
    {
        public string name;
        public string playMode;
        public float rate;

        public SpriteFrame[] frames;
    }

    [Serializable]
    public struct SpriteFrame
    {
        public float rate;
        /// <summary>
        /// Pixel rectangle x, y, width, height, with y counted from the top of the texture.
        /// </summary>
        public int4 uv;
        public string trigger;
    }
}
