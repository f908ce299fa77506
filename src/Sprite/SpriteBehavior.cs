/*
 * Builds a layered sprite under this GameObject and then drives its animation. Setup must be
 * awaited first: it creates a container scaled by the sprite's scale, then one child per layer and
 * one SpriteRenderer child per sub-layer. Each sub-layer gets a SpriteSubLayerAnimator holding
 * every layer animation, with frame sprites loaded from the mod by generated mesh name. The
 * animators are ticked every Update, and playback, alpha and animation events are fanned out to or
 * relayed from all of them. Tag and material lookups are case-insensitive, and flipping mirrors
 * the shared container.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Pool;
using Unity.Mathematics;

namespace ModManagement.Sprite
{
    public class SpriteBehavior : MonoBehaviour, ISpriteBehavior, IDisposable
    {
        private Action<string> _onAnimationComplete;
        /// <summary>
        /// The local z step between sub-layers of one layer: sub-layer 2 sits at z = -0.0002.
        /// </summary>
        const float subLayerSpacing = 0.0001f;

        private Dictionary<string, List<GameObject>> _gameObjectsWithMaterial = new Dictionary<string, List<GameObject>>();
        private Dictionary<string, List<GameObject>> _taggedGameObjects = new Dictionary<string, List<GameObject>>();

        /// <summary>
        /// A shared empty result, returned when a tag or material lookup finds nothing.
        /// </summary>
        private static GameObject[] _missingTag = new GameObject[0];

        private Transform _container;

        private List<SpriteSubLayerAnimator> _animators = new List<SpriteSubLayerAnimator>();
        private float _alpha = 1;
        private string _currentClip;

        public async UniTask Setup(IMod mod, Sprite sprite, CancellationToken cancellationToken = default)
        {
            // Clearing first keeps earlier lookups, animators and the old container out, since
            // Setup rebuilds everything for the given sprite.
            _gameObjectsWithMaterial.Clear();
            _taggedGameObjects.Clear();
            foreach (var animator in _animators)
                animator.Dispose();
            _animators.Clear();
            if (_container != null)
                Destroy(_container.gameObject);
            name = sprite.name;

            _container = CreateChild("Container", transform, Vector3.zero, sprite.scale).transform;
            foreach (var layer in sprite.layers)
                await CreateLayer(mod, sprite.name, layer, _container, cancellationToken);
        }

        private async UniTask CreateLayer(IMod mod, string modelName, SpriteLayer layer, Transform parent, CancellationToken cancellationToken)
        {
            var layerParent = CreateChild(layer.name, parent, Vector3.zero, 1f);
            foreach (var tag in layer.tags)
                AddTaggedGameObject(layerParent, tag);
            
            // Both pooled lists go back to the pool when this method ends and are cleared before
            // each reuse.
            using var _0 = ListPool<Animation>.Get(out var animations);
            using var _1 = ListPool<AnimationFrame>.Get(out var animationFrames);

            for (var k = 0; k < layer.subLayers.Length; k++)
            {
                var spriteRenderer = await CreateSubLayer(mod, k, layer.subLayers[k], layerParent.transform, cancellationToken);
            
                animations.Clear();
                foreach (var animation in layer.animations)
                {
                    animationFrames.Clear();
                    for (var f = 0; f < animation.frames.Length; f++)
                    {
                        var frame = animation.frames[f];
                        // The sprite for each frame is loaded under a name built from the layer,
                        // model, animation, sub-layer index and frame index.
                        var modelMeshName = SpriteLayerGenerator.GenerateMeshName(layer, modelName, animation.name, k, f);
                        var sprite = await mod.LoadSprite(modelMeshName, cancellationToken);
                
                        animationFrames.Add(new AnimationFrame()
                        {
                            sprite = sprite,
                            rate = frame.rate,
                            trigger = frame.trigger
                        });
                    }

                    animations.Add(new Animation()
                    {
                        name = animation.name,
                        playMode = animation.playMode,
                        rate = animation.rate,
                        frames = animationFrames.ToArray()
                    });
                }

                // Each sub-layer gets its own animator over the same animation definitions, but
                // with the sprites loaded for its own index.
                var animator = new SpriteSubLayerAnimator(spriteRenderer, animations, k == 0);
                animator.OnAnimationComplete += HandleAnimationComplete;
                animator.OnTrigger += HandleTrigger;
                _animators.Add(animator);
            }
        }

        private async UniTask<SpriteRenderer> CreateSubLayer(IMod mod, int index, SpriteSubLayer subLayer, Transform parent, CancellationToken cancellationToken)
        {
            // The renderer's material is loaded under "material.texture", but the material lookup
            // is keyed by the material alone.
            var materialName = subLayer.material + "." + subLayer.texture;
            var child = CreateChild(materialName, parent, Vector3.back * subLayerSpacing * index);

            var spriteRenderer = child.AddComponent<SpriteRenderer>();
            spriteRenderer.sharedMaterial = await mod.LoadMaterial(materialName, cancellationToken);
            AddGameObjectWithMaterial(child, subLayer.material);
            foreach (var tag in subLayer.tags)
                AddTaggedGameObject(child, tag);
            return spriteRenderer;
        }

        /// <summary>
        /// Raises the parameterless OnAnimationComplete and the interface's, which gets Current.
        /// </summary>
        private void HandleAnimationComplete()
        {
            OnAnimationComplete?.Invoke();
            _onAnimationComplete?.Invoke(Current);
        }

        private void HandleTrigger(string trigger) => OnAnimationTrigger?.Invoke(trigger);

        private static GameObject CreateChild(string name, Transform parent, Vector3 localOffset, float localScale = 1f)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent);
            child.transform.localPosition = localOffset;
            child.transform.localRotation = Quaternion.identity;
            // The scale is uniform on all three axes, and rotation is reset to identity.
            child.transform.localScale = Vector3.one * localScale;
            return child;
        }

        public string Name => gameObject.name;
        public GameObject ParentGameObject => gameObject;
        public Action<string> OnAnimationTrigger { get; set; }

        Action<string> ISpriteBehavior.OnAnimationComplete
        {
            get => _onAnimationComplete;
            set => _onAnimationComplete = value;
        }

        public Action OnAnimationComplete { get; set; }

        /// <summary>
        /// True if any sub-layer animator knows the clip.
        /// </summary>
        public bool HasAnimation(string name) => _animators.Any(x => x.Has(name));

        public void PlayAnimation(string name)
        {
            foreach (var animator in _animators)
                animator.Play(name);

            // Only the named overload records the clip, so Current keeps the last named clip even
            // after the parameterless play.
            _currentClip = name;
        }

        public void PlayAnimation()
        {
            foreach (var animator in _animators)
                animator.Play();
        }

        public void StopAnimation()
        {
            foreach (var animator in _animators)
                animator.Stop();
        }

        private void AddGameObjectWithMaterial(GameObject obj, string materialName)
        {
            // Keys are stored in lowercase, so "Skin" and "skin" share one list.
            materialName = materialName.ToLower();
            if (!_gameObjectsWithMaterial.ContainsKey(materialName))
                _gameObjectsWithMaterial.Add(materialName, new List<GameObject>());

            _gameObjectsWithMaterial[materialName].Add(obj);
        }

        public GameObject[] GetGameObjectsWithMaterial(string materialName)
        {
            materialName = materialName.ToLower();
            if (!_gameObjectsWithMaterial.ContainsKey(materialName))
                return _missingTag;

            // Returns a copy, so callers cannot change the stored list.
            return _gameObjectsWithMaterial[materialName].ToArray();
        }

        private void AddTaggedGameObject(GameObject obj, string tag)
        {
            tag = tag.ToLower();
            if (!_taggedGameObjects.ContainsKey(tag))
                _taggedGameObjects.Add(tag, new List<GameObject>());

            _taggedGameObjects[tag].Add(obj);
        }

        public GameObject[] GetTaggedGameObjects(string tag)
        {
            tag = tag.ToLower();
            if (!_taggedGameObjects.ContainsKey(tag))
                return _missingTag;

            return _taggedGameObjects[tag].ToArray();
        }

        public bool IsPlaying => _animators.Any(x => x.IsPlaying);

        public bool IsFlipped
        {
            get => _container.localScale.x < 0;
            // Only the sign of x changes: an x scale of 2 becomes -2 when flipped and 2 when
            // unflipped, and y and z are kept.
            set => _container.localScale = new(math.abs(_container.localScale.x) * (value ? -1 : 1), _container.localScale.y, _container.localScale.z);
        }

        public float Alpha
        {
            get => _alpha;
            set
            {
                // The value is kept here so the getter can return it, and it is also pushed to
                // every current animator.
                _alpha = value;
                foreach (var animator in _animators)
                    animator.Alpha = value;
            }
        }

        public string Current
        {
            get => _currentClip;
        }
        
        void Update()
        {
            // Every animator advances once per frame; before Setup the list is empty, so nothing
            // happens.
            foreach (var animator in _animators)
                animator.Tick();
        }

        public void Dispose()
        {
            foreach (var animator in _animators)
                animator.Dispose();

            _animators.Clear();

            // Destroying the GameObject also removes the container and all layer children created
            // under it.
            Destroy(this.gameObject);
        }
    }
}
