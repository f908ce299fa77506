/*
 * What mods do, through ModManager and Mod on a mods folder written for each test, then the rules
 * they rest on: the value cache, texture compression, the audio extensions and ignored files.
 */
using ModManagement.Internal;
using UnityEngine;

namespace ModManagement.Tests
{
    public class ModTests
    {
        private static async Task<IMod> LoadHero()
        {
            var root = TestMods.NewFolder();
            TestMods.Put(root, "hero/hero.json", "{}");
            TestMods.Put(root, "hero/Notes.TXT", "notes");
            TestMods.Put(root, "hero/art/hero.png", data: "64x64.png");
            TestMods.Put(root, "hero/sounds/step.wav", data: "tone.wav");
            TestMods.Put(root, "hero/.DS_Store", "x");
            TestMods.Put(root, "hero/__MACOSX/ghost.txt", "x");
            return (await TestMods.Load(root)).GetMod("hero");
        }

        /// <summary>
        /// The __MACOSX folder at the root holds a json too, and the single-name assertion below
        /// shows it is not taken for a mod. Reload(false) keeps the existing mods, while
        /// Reload(true) rebuilds them.
        /// </summary>
        [Fact]
        public async Task ManagerLoadsOneModPerFolderAndReloads()
        {
            var root = TestMods.NewFolder();
            TestMods.Put(root, "hero/hero.json", "{}");
            TestMods.Put(root, "__MACOSX/hero.json", "{}");
            var manager = await TestMods.Load(root);
            var hero = manager.GetMod("hero");

            Assert.Equal(new[] { "hero" }, manager.mods.Select(x => x.name));
            Assert.True(manager.HasMod("hero"));
            Assert.False(manager.HasMod("villain"));
            Assert.Null(manager.GetMod("villain"));

            TestMods.Put(root, "hero/extra.json", "{}");
            TestMods.Put(root, "villain/villain.json", "{}");
            // Reload(false) keeps each existing Mod object and rescans its files, so the same hero
            // instance now sees extra.json, but the new villain folder is not added.
            await manager.Reload(false);
            Assert.Same(hero, manager.GetMod("hero"));
            Assert.True(hero.HasText(".json", "extra"));
            Assert.False(manager.HasMod("villain"));

            // Reload(true) replaces every mod: the old hero instance is left with no text, GetMod
            // returns a new instance and villain is found.
            await manager.Reload(true);
            Assert.Empty(hero.ListText(".json"));
            Assert.NotSame(hero, manager.GetMod("hero"));
            Assert.True(manager.HasMod("villain"));

            var villain = manager.GetMod("villain");
            // Disposing the manager also empties the mods it held, as villain's empty list shows.
            manager.Dispose();
            Assert.Empty(villain.ListText(".json"));
        }

        /// <summary>
        /// Text is looked up by extension and by file name without its extension.
        /// </summary>
        [Fact]
        public async Task ModReadsTextByLowerCaseExtension()
        {
            var hero = await LoadHero();

            // Only hero.json is listed under .json, and listed names carry no extension.
            Assert.Equal(new[] { "hero" }, hero.ListText(".json"));
            Assert.True(hero.HasText(".txt", "Notes"));
            // The file on disk is Notes.TXT, yet both .txt and .TXT find it, while the name is
            // matched as written.
            Assert.Equal("notes", await hero.LoadText(".TXT", "Notes"));
            Assert.False(hero.HasText(".json", "Notes"));
            // An unknown name gives null rather than throwing, and an extension with no files
            // lists nothing.
            Assert.Null(await hero.LoadText(".json", "missing"));
            Assert.Empty(hero.ListText(".xml"));
        }

        [Fact]
        public async Task ModLoadsTexturesWithTheManagersOrTheGivenSettings()
        {
            // With no settings given, the mod uses the manager's TestMods.Settings (Point, Repeat,
            // compression on). A 64x64 image qualifies for compression, so it comes back as DXT5.
            var hero = await LoadHero();

            Assert.Equal(new[] { "hero" }, hero.ListTextures());
            Assert.True(hero.HasTexture("hero"));
            var texture = await hero.LoadTexture("hero");
            Assert.Equal((64, 64, FilterMode.Point, TextureWrapMode.Repeat, TextureFormat.DXT5),
                (texture.width, texture.height, texture.filterMode, texture.wrapMode, texture.format));
            // A second load by name returns the same texture object rather than decoding the file
            // again.
            Assert.Same(texture, await hero.LoadTexture("hero"));

            // These settings leave useCompression at its default false, so the texture loaded with
            // them stays RGBA32.
            var settings = new ModManager.TextureSettings { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var plain = await hero.LoadTexture("hero", settings);
            Assert.Equal((FilterMode.Bilinear, TextureWrapMode.Clamp, TextureFormat.RGBA32), (plain.filterMode, plain.wrapMode, plain.format));
            // A missing name gives null on both paths, with or without explicit settings.
            Assert.Null(await hero.LoadTexture("missing"));
            Assert.Null(await hero.LoadTexture("missing", settings));
        }

        [Fact]
        public async Task ModLoadsImagesAsSpritesAndKeepsTheFirstAdded()
        {
            var hero = await LoadHero();

            var sprite = await hero.LoadSprite("hero");
            // A sprite made from an image covers the whole 64x64 texture, and its pivot reads back
            // as 0.5, 0.5.
            Assert.Equal((0f, 0f, 64f, 64f), (sprite.rect.x, sprite.rect.y, sprite.rect.width, sprite.rect.height));
            Assert.Equal((0.5f, 0.5f), (sprite.pivot.x, sprite.pivot.y));

            // first is a second sprite over the same texture, rect and pivot, so Assert.Same below
            // can tell which of the two objects is stored under a name.
            var first = UnityEngine.Sprite.Create(sprite.texture, sprite.rect, sprite.pivot);
            hero.AddSprite(first, "frame");
            // Adding under a name that is already taken is ignored. frame keeps first, and adding
            // first as hero leaves the sprite made from hero.png in place.
            hero.AddSprite(sprite, "frame");
            hero.AddSprite(first, "hero");
            // The image-derived hero comes first in the list, followed by the added frame.
            Assert.Equal(new[] { "hero", "frame" }, hero.ListSprites());
            Assert.True(hero.HasSprite("frame"));
            Assert.Same(first, await hero.LoadSprite("frame"));
            Assert.Same(sprite, await hero.LoadSprite("hero"));
        }

        [Fact]
        public async Task ModRegistersMeshesAndMaterials()
        {
            var hero = await LoadHero();
            var mesh = new Mesh();
            var material = new Material();

            hero.AddMesh(mesh, "quad");
            // As with sprites, the later mesh and the later material under an existing name are
            // dropped, so the Same checks below see the first ones.
            hero.AddMesh(new Mesh(), "quad");
            hero.AddMaterial(material, "skin");
            hero.AddMaterial(new Material(), "skin");

            Assert.Equal(new[] { "quad" }, hero.ListMeshes());
            Assert.True(hero.HasMesh("quad"));
            Assert.Same(mesh, await hero.LoadMesh("quad"));
            // No mesh named hero exists even though hero.png does, so meshes come only from
            // AddMesh.
            Assert.Null(await hero.LoadMesh("hero"));
            Assert.Equal(new[] { "skin" }, hero.ListMaterials());
            Assert.True(hero.HasMaterial("skin"));
            Assert.Same(material, await hero.LoadMaterial("skin"));
        }

        [Fact]
        public async Task ModLoadsSoundsThroughTheCallback()
        {
            var hero = await LoadHero();
            AudioClip clip = null;

            Assert.Equal(new[] { "step" }, hero.ListAudio());
            Assert.True(hero.HasAudio("step"));
            // LoadAudio tells through its result whether the name is known and hands the clip to
            // the callback. The clip is named after step.wav without its extension.
            Assert.True(hero.LoadAudio("step", x => clip = x));
            Assert.Equal("step", clip.name);
            Assert.False(hero.LoadAudio("missing", x => clip = x));

            var added = new AudioClip();
            // A clip added by AddAudio is delivered through the same callback path as one read
            // from a file.
            hero.AddAudio(added, "jump");
            hero.LoadAudio("jump", x => clip = x);
            Assert.Same(added, clip);
        }

        [Fact]
        public async Task ModAddsEachTagOnce()
        {
            var hero = await LoadHero();

            // A repeated tag returns false and is not stored twice. A non-string argument such as
            // 3 is kept as its text "3", and tags keep the order they were added in.
            Assert.True(hero.AddTag("armour"));
            Assert.False(hero.AddTag("armour"));
            Assert.True(hero.AddTag(3));
            Assert.Equal(new[] { "armour", "3" }, hero.tags);
        }

        [Fact]
        public async Task ModReloadsSkippingIgnoredFilesAndDisposes()
        {
            var hero = await LoadHero();
            hero.AddMesh(new Mesh(), "quad");
            Assert.Equal("{}", await hero.LoadText(".json", "hero"));
            // Neither ghost.txt, which lies under __MACOSX, nor .DS_Store shows up, even when
            // .DS_Store is asked for as an extension.
            Assert.False(hero.HasText(".txt", "ghost"));
            Assert.Empty(hero.ListText(".DS_Store"));

            File.WriteAllText(Path.Combine(hero.path.ToString(), "hero.json"), "[]");
            // Mod.Reload rereads the folder, so the rewritten hero.json gives "[]". Meshes that
            // were added by AddMesh are dropped.
            await hero.Reload();
            Assert.Equal("[]", await hero.LoadText(".json", "hero"));
            Assert.Empty(hero.ListMeshes());

            // After Dispose the mod lists no textures or audio, even though the files are still on
            // disk.
            hero.Dispose();
            Assert.Empty(hero.ListTextures());
            Assert.Empty(hero.ListAudio());
        }

        [Fact]
        public void CacheLoadsOnceAndRetriesAFailedLoad()
        {
            var calls = new List<string>();
            string answer = null;
            // The loader records each path it is asked for and completes at once with whatever
            // answer holds at that moment.
            var cache = new ModValueCache<string>((path, onComplete) =>
            {
                calls.Add(path);
                onComplete(answer);
            });
            // The second Add under a registered name is ignored, which the single path a.txt in
            // calls bears out.
            cache.Add("a", "a.txt");
            cache.Add("a", "other.txt");
            cache.AddValue("b", "added");
            var results = new List<string>();

            Assert.Empty(calls);
            // Here the loader answers null. Load still returns true for a known name, but nothing
            // reaches results and nothing is kept, so the next Load calls the loader again and
            // caches "loaded".
            Assert.True(cache.Load("a", results.Add));
            answer = "loaded";
            cache.Load("a", results.Add);
            answer = "changed";
            // Once "loaded" is cached the loader is not called again, so "changed" never appears.
            // The value for b came from AddValue and needs no loader.
            cache.Load("a", results.Add);
            cache.Load("b", results.Add);
            Assert.False(cache.Load("c", results.Add));

            Assert.Equal(new[] { "a.txt", "a.txt" }, calls);
            Assert.Equal(new[] { "loaded", "loaded", "added" }, results);
            // Unlike Add, AddValue throws ArgumentException for a name that is already present.
            Assert.Throws<ArgumentException>(() => cache.AddValue("a", "again"));

            var pending = new List<Action<string>>();
            // This loader never completes by itself and only keeps each callback, so the test
            // decides when and with what value each load finishes.
            var slow = new ModValueCache<string>((path, onComplete) => pending.Add(onComplete));
            slow.Add("a", "a.wav");
            // Two loads before any completion each start the loader, leaving two pending
            // callbacks.
            slow.Load("a", results.Add);
            slow.Load("a", results.Add);
            pending[0]("first");
            pending[1]("second");
            // Both waiting callers receive "first": the first completion wins, and the later
            // "second" is not passed on.
            Assert.Equal(new[] { "first", "first" }, results.Skip(3));
        }

        [Fact]
        public void TexturesCompressOnlyWhenBothSidesAreMultiplesOfFour()
        {
            Texture2D square = null, wide = null;
            // The warning is written to the console, so it is captured here to be compared below.
            var log = TestMods.CaptureConsole(() =>
            {
                square = Utilities.LoadTexture(File.ReadAllBytes(Path.Combine("data", "64x64.png")), TestMods.Settings);
                wide = Utilities.LoadTexture(File.ReadAllBytes(Path.Combine("data", "64x30.png")), TestMods.Settings);
            });

            Assert.Equal(TextureFormat.DXT5, square.format);
            // 30 is not a multiple of 4 (30 mod 4 is 2), so the 64x30 image stays uncompressed
            // RGBA32 even though the settings ask for compression. 64x64 passes on both sides and
            // becomes DXT5.
            Assert.Equal((64, 30, TextureFormat.RGBA32), (wide.width, wide.height, wide.format));
            Assert.Equal("Warning: Texture is not a multiple of 4 (64x30) and cannot be compressed as specified in the settings", log.Trim());
        }

        [Fact]
        public void AudioLoadsOnlyKnownExtensionsOfPresentFiles()
        {
            var root = TestMods.NewFolder();
            var loud = TestMods.Put(root, "LOUD.WAV", data: "tone.wav");
            var text = TestMods.Put(root, "tone.txt", data: "tone.wav");
            var clips = new List<AudioClip>();

            // The extension is matched regardless of case, so LOUD.WAV loads and is named LOUD. A
            // .txt file holding wav data and a missing .ogg file each still call the callback,
            // with null.
            Utilities.LoadAudio(loud, clips.Add);
            Utilities.LoadAudio(text, clips.Add);
            Utilities.LoadAudio(Path.Combine(root, "missing.ogg"), clips.Add);

            Assert.Equal("LOUD", clips[0].name);
            Assert.Equal(new AudioClip[] { null, null }, clips.Skip(1));
        }
    }
}
