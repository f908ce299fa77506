/*
 * Plays the host's part: loads a mods folder, prints what each mod holds, loads a sound, then
 * generates a sprite and plays an animation frame by frame through the engine stand-in.
 * Usage: dotnet run --project example [modsFolder] [spriteName] [animationName]
 */
using Bitwave.Platform;
using ModManagement;
using ModManagement.Sprite;
using UnityEngine;

// Arguments are positional, so an animation name can only be given after a mods folder and a
// sprite name.
var modsFolder = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "mods");
var spriteName = args.Length > 1 ? args[1] : "knight";
var animationName = args.Length > 2 ? args[2] : "swing";
// One sixteenth of a second, 0.0625 s, goes to every played frame, so the 12 frames below cover
// 0.75 s.
const float deltaTime = 1f / 16;

var settings = new ModManager.TextureSettings { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
var manager = new ModManager(new FileSystemPath(modsFolder), settings);
// True lists the folder's sub-folders anew as mods, and then each mod registers its files. The
// mods list stays empty until this finishes.
await manager.Reload(true);

foreach (var mod in manager.mods)
{
    Console.WriteLine($"Mod {mod.name}");
    foreach (var extension in new[] { ".json", ".txt" })
        Console.WriteLine($"  {extension} texts: {string.Join(", ", mod.ListText(extension))}");
    Console.WriteLine($"  textures: {string.Join(", ", mod.ListTextures())}");
    Console.WriteLine($"  sprites: {string.Join(", ", mod.ListSprites())}");
    Console.WriteLine($"  sounds: {string.Join(", ", mod.ListAudio())}");
}

// First throws InvalidOperationException when no mod has a .json text with the sprite's name, such
// as knight.json for the default.
var spriteMod = manager.mods.First(x => x.HasText(".json", spriteName));
foreach (var sound in spriteMod.ListAudio().Take(1))
    spriteMod.LoadAudio(sound, clip => Console.WriteLine($"Sound {sound}: got clip '{clip.name}'"));

var sprite = await SpriteGenerator.Generate(spriteMod, spriteName, new Material { name = "default" }, 32);
sprite.OnAnimationTrigger = trigger => Console.WriteLine($"  trigger '{trigger}'");
sprite.OnAnimationComplete = current => Console.WriteLine($"  complete (Current {current})");
// Follows the first child three levels down from the parent object. A level without children makes
// GetChild throw.
var shown = sprite.ParentGameObject.transform.GetChild(0).GetChild(0).GetChild(0).gameObject.GetComponent<SpriteRenderer>();

Console.WriteLine($"Sprite {sprite.Name}: playing {animationName}, {deltaTime}s a frame");
sprite.PlayAnimation(animationName);
var last = "";
// Frame 0 reads the state before any frame is played, and frames 1 to 12 each advance the
// behaviours by deltaTime.
for (var frame = 0; frame <= 12; frame++)
{
    if (frame > 0)
        MonoBehaviour.PlayFrame(deltaTime);

    var rect = shown.sprite.rect;
    var state = $"Current {sprite.Current}, sprite rect ({rect.x}, {rect.y}, {rect.width}, {rect.height})";
    // Only changes are printed, so a rect held for several frames shows once. last starts empty,
    // so frame 0 always prints.
    if (state != last)
        Console.WriteLine($"frame {frame}: {state}");
    last = state;
}

sprite.Dispose();
manager.Dispose();
Console.WriteLine("Disposed the sprite and the mods");
