/*
 * Building and playing sprites, through SpriteGenerator.Generate on a mod written for each test,
 * with frames played through the engine stand-in, then the generators' defaults and the mesh
 * generator.
 */
using Halak;
using ModManagement.Sprite;
using Unity.Mathematics;
using UnityEngine;

namespace ModManagement.Tests
{
    public class SpriteTests
    {
        // Frame uv rects are x, y of the top edge from the top, width, height.
        private const string HeroJson = """
            {
              "type": "sprite", "version": "1", "scale": 2,
              "layers": [
                {
                  "name": "body", "tags": ["Armour"],
                  "subLayers": [{ "texture": "hero", "tags": ["Skin"] }, { "material": "Default", "texture": "hero" }],
                  "animations": [
                    { "name": "walk", "playMode": "LOOP", "rate": 2,
                      "frames": [{ "rate": 4, "uv": [0, 0, 32, 32], "trigger": "step" }, { "rate": 4, "uv": [32, 0, 32, 32] }] },
                    { "name": "jump", "playMode": "land", "rate": 1, "frames": [{ "rate": 16, "uv": [0, 32, 32, 32], "trigger": "up" }] },
                    { "name": "land", "playMode": "STOP", "rate": 1, "frames": [{ "rate": 16, "uv": [32, 32, 32, 32] }] },
                    { "name": "hover", "playMode": "fly", "rate": 1, "frames": [{ "rate": 16, "uv": [0, 32, 32, 32] }] }
                  ]
                },
                {
                  "name": "shadow", "subLayers": [{ "texture": "hero" }],
                  "animations": [{ "name": "walk", "playMode": "LOOP", "rate": 1, "frames": [{ "rate": 1, "uv": [0, 0, 64, 64] }] }]
                }
              ]
            }
            """;

        private const float Step = 0.0625f;

        /// <summary>
        /// Writes hero.json with hero.png beside it and builds the sprite at 16 pixels per unit
        /// with a base material, returning both the mod and the concrete behavior.
        /// </summary>
        private static async Task<(IMod, SpriteBehavior)> GenerateHero(string json = HeroJson)
        {
            var root = TestMods.NewFolder();
            TestMods.Put(root, "hero/hero.json", json);
            TestMods.Put(root, "hero/hero.png", data: "64x64.png");
            var mod = (await TestMods.Load(root)).GetMod("hero");
            var behavior = await SpriteGenerator.Generate(mod, "hero", new Material { name = "base" }, 16);
            return (mod, (SpriteBehavior)behavior);
        }

        /// <summary>
        /// The hierarchy is parent, one container child, then one child per layer and one per
        /// subLayer under it. These helpers index into that order.
        /// </summary>
        private static Transform Layer(ISpriteBehavior behavior, int index) => behavior.ParentGameObject.transform.GetChild(0).GetChild(index);
        private static SpriteRenderer Renderer(ISpriteBehavior behavior, int layer, int subLayer) =>
            Layer(behavior, layer).GetChild(subLayer).gameObject.GetComponent<SpriteRenderer>();

        /// <summary>
        /// Each PlayFrame advances the engine's shared static time by Step, a sixteenth of a
        /// second.
        /// </summary>
        private static void PlayFrames(int count)
        {
            for (var i = 0; i < count; i++)
                MonoBehaviour.PlayFrame(Step);
        }

        [Fact]
        public async Task GenerateBuildsTheLayeredHierarchyAndRegistersItsAssets()
        {
            // The container takes the json scale of 2 on every axis. SubLayer children are named
            // material.texture: the one with no material gets default.hero, and the one with
            // "Default" gets Default.hero.
            var (mod, behavior) = await GenerateHero();
            var container = behavior.ParentGameObject.transform.GetChild(0);
            var body = Layer(behavior, 0);

            Assert.Equal("hero", behavior.Name);
            Assert.Equal((2f, 2f, 2f), (container.localScale.x, container.localScale.y, container.localScale.z));
            Assert.Equal(new[] { "body", "shadow" }, new[] { container.GetChild(0).name, container.GetChild(1).name });
            Assert.Equal(new[] { "default.hero", "Default.hero" }, new[] { body.GetChild(0).name, body.GetChild(1).name });
            // The second subLayer sits at z -0.0001, apart from the first.
            Assert.Equal(-0.0001f, body.GetChild(1).localPosition.z);
            Assert.Equal(1, Layer(behavior, 1).childCount);

            // The generated material is registered in the mod under its own name and uses the
            // mod's hero texture.
            var material = Renderer(behavior, 0, 1).sharedMaterial;
            Assert.Equal("Default.hero", material.name);
            Assert.Same(material, await mod.LoadMaterial("Default.hero"));
            Assert.Same(await mod.LoadTexture("hero"), material.mainTexture);

            // Frame sprites are named sprite.layer.animation.subLayer.frame. Frame 1 of walk has
            // uv [32, 0, 32, 32] measured from the top, so on the 64-high texture its bottom edge
            // is 64 - 0 - 32 = 32, giving rect 32, 32, 32, 32.
            var sprite = await mod.LoadSprite("hero.body.walk.1.1");
            Assert.Equal((32f, 32f, 32f, 32f), (sprite.rect.x, sprite.rect.y, sprite.rect.width, sprite.rect.height));
            Assert.Equal((0.5f, 0f, 16f), (sprite.pivot.x, sprite.pivot.y, sprite.pixelsPerUnit));
            Assert.Same(await mod.LoadSprite("hero.body.walk.0.0"), Renderer(behavior, 0, 0).sprite);
            // The count is 12. There is 1 sprite from hero.png. Body has 5 frames (walk 2, jump 1,
            // land 1, hover 1) times 2 subLayers, which is 10, and shadow has 1 frame on 1
            // subLayer.
            Assert.Equal(1 + 10 + 1, mod.ListSprites().Length);

            // Generating again reuses the sprites and materials already registered rather than
            // making new ones.
            var again = await SpriteGenerator.Generate(mod, "hero", new Material(), 16);
            Assert.Same(sprite, await mod.LoadSprite("hero.body.walk.1.1"));
            Assert.Same(material, Renderer(again, 0, 1).sharedMaterial);

            var shown = Renderer(behavior, 0, 0);
            // Setup with no layers discards the old container, whose destroyed GameObject compares
            // equal to null through the engine's overloaded ==, and clears the sprite that was
            // shown.
            await behavior.Setup(mod, new ModManagement.Sprite.Sprite { name = "hero", scale = 1, layers = new SpriteLayer[0] });
            Assert.True(container.gameObject == null);
            Assert.Null(shown.sprite);
        }

        [Fact]
        public async Task AnimationStepsLoopsStopsAndChainsWithEvents()
        {
            var (mod, behavior) = await GenerateHero();
            var triggers = new List<string>();
            var completed = new List<string>();
            var completions = 0;
            ISpriteBehavior sprite = behavior;
            sprite.OnAnimationTrigger = triggers.Add;
            sprite.OnAnimationComplete = completed.Add;
            // This parameterless OnAnimationComplete is a separate member on SpriteBehavior from
            // the interface's string callback. Both fire, as completions ends equal to the two
            // jump entries.
            behavior.OnAnimationComplete = () => completions++;
            var shown = Renderer(behavior, 0, 1);

            Assert.True(sprite.HasAnimation("land"));
            Assert.False(sprite.HasAnimation("run"));
            // Walk has animation rate 2 and frame rate 4, so each frame lasts 1/8 s, two steps.
            // Frame 0 shows through step 1, frame 1 from step 2, and the loop returns to frame 0
            // at step 4.
            sprite.PlayAnimation("walk");
            Assert.Equal("walk", sprite.Current);
            PlayFrames(1);
            Assert.Same(await mod.LoadSprite("hero.body.walk.1.0"), shown.sprite);
            PlayFrames(1);
            Assert.Same(await mod.LoadSprite("hero.body.walk.1.1"), shown.sprite);
            PlayFrames(2);
            Assert.Same(await mod.LoadSprite("hero.body.walk.1.0"), shown.sprite);
            Assert.Equal(new[] { "step" }, triggers);

            // Stopping freezes the current frame. PlayAnimation with no name resumes walk, and two
            // steps later it moves on to frame 1.
            sprite.StopAnimation();
            Assert.False(sprite.IsPlaying);
            PlayFrames(2);
            Assert.Same(await mod.LoadSprite("hero.body.walk.1.0"), shown.sprite);
            sprite.PlayAnimation();
            Assert.True(sprite.IsPlaying);
            PlayFrames(2);
            Assert.Same(await mod.LoadSprite("hero.body.walk.1.1"), shown.sprite);

            // A frame's trigger is recorded when the animation starts on it, so up appears before
            // any step is played.
            sprite.PlayAnimation("jump");
            Assert.Equal(new[] { "step", "up" }, triggers);
            // Jump runs at 1 x 16, one step per frame. After one step it completes and its
            // playMode "land" chains to the land animation. Land's STOP mode then holds its frame
            // over later steps.
            PlayFrames(1);
            Assert.Same(await mod.LoadSprite("hero.body.land.1.0"), shown.sprite);
            Assert.Equal(new[] { "jump" }, completed);
            PlayFrames(3);
            Assert.Same(await mod.LoadSprite("hero.body.land.1.0"), shown.sprite);
            Assert.Equal(new[] { "jump", "jump" }, completed);
            Assert.Equal(2, completions);

            // Hover's playMode names fly, which is no animation, and hover is still reported
            // complete within three steps.
            sprite.PlayAnimation("hover");
            PlayFrames(3);
            Assert.Equal(new[] { "jump", "jump", "hover" }, completed);
        }

        [Fact]
        public async Task LookupsByTagAndMaterialIgnoreCase()
        {
            var (_, behavior) = await GenerateHero();

            // Tags and material names are matched without regard to case. DEFAULT finds three
            // objects: both body subLayers and the shadow subLayer, whose material defaults to
            // default.
            Assert.Equal(new[] { Layer(behavior, 0).gameObject }, behavior.GetTaggedGameObjects("ARMOUR"));
            Assert.Equal(new[] { Layer(behavior, 0).GetChild(0).gameObject }, behavior.GetTaggedGameObjects("skin"));
            Assert.Equal(3, behavior.GetGameObjectsWithMaterial("DEFAULT").Length);
            Assert.Empty(behavior.GetTaggedGameObjects("cape"));
            // The lookup uses the material given in the json, not the generated name default.hero.
            Assert.Empty(behavior.GetGameObjectsWithMaterial("default.hero"));
        }

        [Fact]
        public async Task FlipMirrorsTheContainerAndAlphaFadesEveryRenderer()
        {
            var (_, behavior) = await GenerateHero();
            var container = behavior.ParentGameObject.transform.GetChild(0);

            // Flipping negates the container's x scale. Setting true twice does not flip back, and
            // false restores the x scale to 2.
            behavior.IsFlipped = true;
            Assert.True(behavior.IsFlipped);
            Assert.Equal((-2f, 2f), (container.localScale.x, container.localScale.y));
            behavior.IsFlipped = true;
            behavior.IsFlipped = false;
            Assert.Equal(2f, container.localScale.x);

            // Alpha is written to the colour alpha of every renderer in both layers.
            behavior.Alpha = 0.25f;
            Assert.Equal(0.25f, behavior.Alpha);
            Assert.Equal(new[] { 0.25f, 0.25f, 0.25f },
                new[] { Renderer(behavior, 0, 0), Renderer(behavior, 0, 1), Renderer(behavior, 1, 0) }.Select(x => x.color.a));
        }

        [Fact]
        public async Task DisposeClearsTheAnimatorsAndDestroysTheGameObject()
        {
            var (_, behavior) = await GenerateHero();
            var renderer = Renderer(behavior, 1, 0);
            var layer = Layer(behavior, 1).gameObject;

            // Dispose clears each renderer's sprite and the animations, then destroys the
            // GameObjects, which the engine's == reports as null.
            behavior.Dispose();

            Assert.Null(renderer.sprite);
            Assert.False(behavior.HasAnimation("walk"));
            Assert.True(behavior.ParentGameObject == null);
            Assert.True(layer == null);
        }

        [Fact]
        public void ConvertTextureToSpriteCoversTheWholeTexture()
        {
            var texture = new Texture2D(8, 4, TextureFormat.RGBA32, false);

            // The sprite spans the whole 8x4 texture at the given pixels per unit. A null texture
            // gives a zero-size sprite.
            var sprite = SpriteGenerator.ConvertTextureToSprite(texture, 32);
            var empty = SpriteGenerator.ConvertTextureToSprite(null, 32);

            Assert.Equal((8f, 4f, 32f), (sprite.rect.width, sprite.rect.height, sprite.pixelsPerUnit));
            Assert.Equal((0f, 0f), (empty.rect.width, empty.rect.height));
        }

        [Fact]
        public void MeshGeneratorBuildsOneInsetQuadPerRect()
        {
            // For rect (16, 16, 16, 16) at 16 pixels per unit, the quad is 1 unit wide and 1 high,
            // with its bottom centre at the origin, so x runs from -0.5 to 0.5 and y from 0 to 1.
            // It is drawn as two triangles facing -z.
            var meshes = SpriteMeshGenerator.Generate(new[] { new int4(0, 0, 32, 16), new int4(16, 16, 16, 16) }, new int2(64, 32), 16);

            var mesh = meshes[1];
            Assert.Equal(2, meshes.Length);
            Assert.Equal(new[] { new float3(-0.5f, 0, 0), new float3(-0.5f, 1, 0), new float3(0.5f, 1, 0), new float3(0.5f, 0, 0) }, mesh.vertices);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3 }, mesh.GetIndices(0));
            Assert.All(mesh.normals, x => Assert.Equal(new float3(0, 0, -1), x));

            var uvs = mesh.GetUVs(0);
            // The UVs are pulled in by 0.05 texel on each side. In u that is 0.05/64 on the
            // 64-wide texture, giving 16/64 = 0.25 to 32/64 = 0.5. In v it is 0.05/32, twice the u
            // inset, giving 0 to 0.5 on the 32-high texture, as the rect is measured from the top.
            float inset = 0.05f / 64;
            Assert.Equal(new[] { 0.25f + inset, 0.25f + inset, 0.5f - inset, 0.5f - inset }, uvs.Select(x => x.x));
            Assert.Equal(new[] { 0f + inset * 2, 0.5f - inset * 2, 0.5f - inset * 2, 0f + inset * 2 }, uvs.Select(x => x.y));
            // The third UV component follows the vertex y, 0 at the bottom and 1 at the top.
            Assert.Equal(new[] { 0f, 1f, 1f, 0f }, uvs.Select(x => x.z));
        }

        [Fact]
        public void FrameAndAnimationGeneratorsFallBackToDefaults()
        {
            var errors = new List<string>();

            // Missing fields fall back to name "unknown name", playMode LOOP and rate 1. A frame
            // with no uv gets rate 1, zero uv and an empty trigger. Each fallback reports an error
            // that includes the index passed in, here 2.
            var animation = SpriteAnimationGenerator.Generate(2, JValue.Parse("""{ "frames": [{ "uv": [0, 0, 32] }, {}] }"""), errors.Add);

            Assert.Equal(("unknown name", "LOOP", 1f), (animation.name, animation.playMode, animation.rate));
            Assert.Equal((1f, int4.zero, ""), (animation.frames[1].rate, animation.frames[1].uv, animation.frames[1].trigger));
            Assert.Equal(new[]
            {
                ", Animation unknown name (2) missing its name node",
                ", Animation unknown name (2) missing its play mode node",
                ", Animation unknown name (2) missing its rate node",
                ", Animation unknown name (2) , Frame 0 does not have exactly 4 entries in its uv node",
                ", Animation unknown name (2) , Frame 1 missing its uv node",
            }, errors);

            errors.Clear();
            // A null frames node gives an empty frame array and its own error.
            Assert.Empty(SpriteAnimationGenerator.Generate(0, JValue.Parse("""{ "name": "idle", "frames": null }"""), errors.Add).frames);
            Assert.Equal(", Animation idle (0) is missing its frames node", errors.Last());
        }

        [Fact]
        public void LayerAndSubLayerGeneratorsFallBackToDefaults()
        {
            var errors = new List<string>();
            var info = new List<string>();

            // An empty subLayer falls back to texture "unknown" and material "default". The
            // material fallback goes to the info callback rather than to errors. The second call
            // omits the info callback.
            var layer = SpriteLayerGenerator.Generate(JValue.Parse("""{ "name": "cape", "subLayers": [{}], "animations": [] }"""), errors.Add, info.Add);
            var empty = SpriteLayerGenerator.Generate(JValue.Parse("{}"), errors.Add);

            Assert.Equal(("unknown", "default"), (layer.subLayers[0].texture, layer.subLayers[0].material));
            Assert.Empty(layer.tags);
            Assert.Contains("is missing its material node and will revert to default", info);
            // A layer with nothing in it gets the name "unknown name" and empty subLayer and
            // animation arrays, and reports one error for each missing node.
            Assert.Equal(("unknown name", 0, 0), (empty.name, empty.subLayers.Length, empty.animations.Length));
            Assert.Equal(new[]
            {
                "Layer cape , SubLayer 0 is missing its texture node",
                "Layer cape has no animations",
                "Layer unknown name is missing its subLayers node",
                "Layer unknown name is missing its animation node",
            }, errors);
        }

        [Fact]
        public async Task GenerateWarnsOfMissingNodes()
        {
            var (mod, _) = await GenerateHero();
            // The new files are only seen after mod.Reload. Generate then warns on the console,
            // prefixed with the mod and sprite names.
            File.WriteAllText(Path.Combine(mod.path.ToString(), "bare.json"), "{}");
            File.WriteAllText(Path.Combine(mod.path.ToString(), "flat.json"), """{ "type": "sprite", "version": "1", "layers": [] }""");
            await mod.Reload();

            var log = TestMods.CaptureConsole(() =>
            {
                // Generate is async, so it is waited on here to keep its warnings inside the
                // capture.
                SpriteGenerator.Generate(mod, "bare", null, 16).GetAwaiter().GetResult();
                SpriteGenerator.Generate(mod, "flat", null, 16).GetAwaiter().GetResult();
            });

            Assert.Equal(new[]
            {
                "Warning: Mod hero, Sprite bare is missing its type node",
                "Warning: Mod hero, Sprite bare is missing its version node",
                "Warning: Mod hero, Sprite bare is missing its layers node",
                "Warning: Mod hero, Sprite flat has no layers",
            }, log.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
