// Loads a GIF with Gif2Textures as a caller does and prints what it made.
// Usage: dotnet run --project examples/GifFramesExample -- FILE.gif [CONFIG_JSON] [async]
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Gif2Textures;
using UnityEngine;

// "async" may come anywhere after the file path, and the first other argument is read as the
// config JSON; with neither, a default Config is used and the load is synchronous.
var isAsync = args.Skip(1).Contains("async");
var configJson = args.Skip(1).FirstOrDefault(arg => arg != "async");
var config = configJson == null ? new GifFrames.Config() : JsonUtility.FromJson<GifFrames.Config>(configJson);

using var stream = File.OpenRead(args[0]);
var gifFrames = new GifFrames();
if (isAsync)
{
    gifFrames.LoadAsync(stream, config);
    // Polls roughly every millisecond until the state leaves IN_PROGRESS.
    while (gifFrames.GetCurrentLoadingState() == GifFrames.LoadingState.IN_PROGRESS)
    {
        Console.WriteLine($"progress {gifFrames.GetLoadingProgress():0.00}");
        Thread.Sleep(1);
    }
}
else
{
    gifFrames.Load(stream, config);
}

Console.WriteLine($"state {gifFrames.GetCurrentLoadingState()}, {gifFrames.GetFrameCount()} frames of {gifFrames.GetFrameWidth()}x{gifFrames.GetFrameHeight()}");
var textures = gifFrames.GetLoadedTextures();
for (var i = 0; i < textures.Length; i++)
{
    Console.WriteLine($"texture {i}: {textures[i].width}x{textures[i].height}");
}
for (var i = 0; i <= gifFrames.GetFrameCount(); i++)
{
    gifFrames.GetNextFrame(out var texture, out var offsetX, out var offsetY, out var width, out var height, out var delay);
    // Texture pixels run row by row from the bottom, so the frame's centre is at row offsetY +
    // height/2 and column offsetX + width/2; for frame 2 of frames.gif (offset 7,1, size 4, atlas
    // 12 wide) that is index 3 * 12 + 9 = 45.
    var centre = texture.GetPixels32()[(offsetY + height / 2) * texture.width + offsetX + width / 2];
    Console.WriteLine($"frame {i}: texture {Array.IndexOf(textures, texture)}, offset {offsetX},{offsetY}, size {width}x{height}, delay {delay}s, centre RGBA {centre.r},{centre.g},{centre.b},{centre.a}");
}
gifFrames.Dispose();
// Counts every Texture2D still registered as live, so textures that Dispose did not destroy show
// up here.
Console.WriteLine($"disposed, textures alive: {Resources.FindObjectsOfTypeAll<Texture2D>().Length}");
