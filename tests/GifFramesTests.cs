/*
 * Loads small GIF files from a data folder and checks frame count, size and delays, how frames are
 * packed into textures, pixel colours, disposal methods, interlacing, caching, asynchronous
 * loading, failure and Dispose. Load is the shared entry: it asserts that a synchronous load
 * succeeds and returns the loaded GifFrames. Pixel and AssertFrame read a frame through
 * GetFrameTexture. Pixel turns a row counted from the top of the GIF into a texture row counted
 * from the bottom of the frame's rectangle, so colour checks are stated in GIF coordinates.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Gif2Textures;
using UnityEngine;
using Xunit;

// The engine stand-in's objects are static, as the engine's are: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GifFramesTests
{
    private static readonly Color32 Red = new Color32(255, 0, 0, 255);
    private static readonly Color32 Blue = new Color32(0, 0, 255, 255);
    private static readonly Color32 Lime = new Color32(0, 255, 0, 255);
    private static readonly Color32 Yellow = new Color32(255, 255, 0, 255);
    private static readonly Color32 White = new Color32(255, 255, 255, 255);
    /// <summary>
    /// All zero, alpha included: the value expected wherever a frame's area has been cleared.
    /// </summary>
    private static readonly Color32 Clear = new Color32(0, 0, 0, 0);

    /// <summary>
    /// The stream is closed before any later check, so everything the tests read afterwards must
    /// already be held by GifFrames.
    /// </summary>
    private static GifFrames Load(string file, GifFrames.Config config)
    {
        var gifFrames = new GifFrames();
        using (var stream = File.OpenRead(Path.Combine("data", file)))
        {
            Assert.Equal(GifFrames.LoadingState.SUCCEED, gifFrames.Load(stream, config));
        }
        return gifFrames;
    }

    // The pixel of a frame at x, y, with y counted from the GIF's top row.
    private static Color32 Pixel(GifFrames gifFrames, int frame, int x, int y)
    {
        Assert.True(gifFrames.GetFrameTexture(frame, out var texture, out var offsetX, out var offsetY, out _, out var height));
        // For frame 1 of frames.gif (offset 1,1, height 4, atlas 12 wide), pixel 0,3 is at row 1 +
        // 4 - 1 - 3 = 1, index 1 * 12 + 1 = 13: the pixel that the cache test overwrites.
        return texture.GetPixels32()[(offsetY + height - 1 - y) * texture.width + offsetX + x];
    }

    private static void AssertFrame(GifFrames gifFrames, int frame, int textureIdx, int offsetX, int offsetY, int size)
    {
        Assert.True(gifFrames.GetFrameTexture(frame, out var texture, out var x, out var y, out var width, out var height));
        // Checks that the frame's texture is the very object in the loaded list, not just an equal
        // one.
        Assert.Same(gifFrames.GetLoadedTextures()[textureIdx], texture);
        Assert.Equal((offsetX, offsetY, size, size), (x, y, width, height));
    }

    [Fact]
    public void LoadWithDefaultConfigPacksFramesTopRowOnTop()
    {
        var gifFrames = Load("frames.gif", new GifFrames.Config());

        Assert.Equal((3, 4, 4), (gifFrames.GetFrameCount(), gifFrames.GetFrameWidth(), gifFrames.GetFrameHeight()));
        // -1 stands for a failed GetFrameDelay call, so a failure shows up as a mismatch in the
        // delays.
        Assert.Equal(new[] { 0.1f, 0.2f, 0.3f }, Enumerable.Range(0, 3).Select(i => gifFrames.GetFrameDelay(i, out var delay) ? delay : -1));
        // The first frame stands alone; the others share an atlas with a 1-pixel border per cell.
        Assert.Equal(new[] { (4, 4), (12, 6) }, gifFrames.GetLoadedTextures().Select(t => (t.width, t.height)));
        AssertFrame(gifFrames, 0, 0, 0, 0, 4);
        // Each 4x4 cell takes 6 pixels with its border, so the 12x6 atlas puts frame 1 at x = 1
        // and frame 2 at x = 6 + 1 = 7, both at y = 1.
        AssertFrame(gifFrames, 1, 1, 1, 1, 4);
        AssertFrame(gifFrames, 2, 1, 7, 1, 4);
        // Opposite corners of each frame, with y counted from the top, so a frame stored upside
        // down fails here.
        Assert.Equal(new[] { Red, Blue, Lime, Yellow, White, new Color32(0, 0, 0, 255) },
            new[] { Pixel(gifFrames, 0, 0, 0), Pixel(gifFrames, 0, 3, 3), Pixel(gifFrames, 1, 0, 0), Pixel(gifFrames, 1, 3, 3), Pixel(gifFrames, 2, 3, 0), Pixel(gifFrames, 2, 0, 3) });
    }

    [Fact]
    public void AtlasOffAndObsoleteLoadGiveATexturePerFrame()
    {
        var withConfig = Load("frames.gif", new GifFrames.Config { EnableAtlas = false });
        var obsolete = new GifFrames();
#pragma warning disable CS0618
        using (var stream = File.OpenRead("data/frames.gif"))
        {
            Assert.Equal(GifFrames.LoadingState.SUCCEED, obsolete.Load(stream, 0));
        }
#pragma warning restore CS0618

        foreach (var gifFrames in new[] { withConfig, obsolete })
        {
            Assert.Equal(3, gifFrames.GetTextureCount());
            Assert.All(gifFrames.GetLoadedTextures(), t => Assert.Equal((4, 4), (t.width, t.height)));
            // With one texture per frame, frame 2 is texture 2 at offset 0,0.
            AssertFrame(gifFrames, 2, 2, 0, 0, 4);
            Assert.Equal(Lime, Pixel(gifFrames, 1, 0, 0));
        }
    }

    [Fact]
    public void ShrinkKeepsToMaxTextureCountAndLoadsEveryFrame()
    {
        // Ten frames must fit within at most 4 textures of at most 32x32 once shrinking is on, and
        // none may be dropped.
        var gifFrames = Load("ten.gif", new GifFrames.Config { ShrinkFrameToFitTexture = true, MaxTextureSize = 32, MaxTextureCount = 4 });

        // Only the bounds are checked, not the exact number of textures.
        Assert.InRange(gifFrames.GetTextureCount(), 1, 4);
        Assert.Equal(10, gifFrames.GetLoadedFrameCount());
        Assert.All(gifFrames.GetLoadedTextures(), t => Assert.True(t.width <= 32 && t.height <= 32));
        Assert.Equal(new Color32(255, 165, 0, 255), Pixel(gifFrames, 9, 7, 7));
    }

    [Fact]
    public void FrameWiderThanMaxTextureSizeKeepsOneColumnInTheLastTexture()
    {
        var gifFrames = Load("wide.gif", new GifFrames.Config { MaxTextureSize = 8 });

        // The 10x4 texture matches one 8x2 cell with a 1-pixel border on each side, so the border
        // may carry a one-column atlas past MaxTextureSize.
        Assert.Equal(new[] { (8, 2), (10, 4) }, gifFrames.GetLoadedTextures().Select(t => (t.width, t.height)));
        Assert.Equal(Blue, Pixel(gifFrames, 1, 7, 1));
    }

    [Fact]
    public void LoadAsyncReachesSucceedWithTheSameFrames()
    {
        var gifFrames = new GifFrames();
        using (var stream = File.OpenRead("data/frames.gif"))
        {
            // The wait stays inside the using block so the stream is open for the whole background
            // load.
            gifFrames.LoadAsync(stream, new GifFrames.Config());
            // The deadline turns a load stuck in IN_PROGRESS into a failed state assertion instead
            // of a hang.
            var deadline = DateTime.Now.AddSeconds(10);
            while (gifFrames.GetCurrentLoadingState() == GifFrames.LoadingState.IN_PROGRESS && DateTime.Now < deadline)
            {
                Thread.Sleep(1);
            }
        }

        Assert.Equal(GifFrames.LoadingState.SUCCEED, gifFrames.GetCurrentLoadingState());
        // Progress is expected to reach exactly 1 on success.
        Assert.Equal(1, gifFrames.GetLoadingProgress());
        AssertFrame(gifFrames, 2, 1, 7, 1, 4);
        Assert.Equal(White, Pixel(gifFrames, 2, 0, 0));
    }

    [Fact]
    public void NotAGifOrACutShortOneFails()
    {
        var gif = File.ReadAllBytes("data/frames.gif");
        // Two bad inputs: eight bytes that are not a GIF, and the first half of a valid file; each
        // must give FAILED, zero frames and no next frame.
        foreach (var bytes in new[] { new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, gif.Take(gif.Length / 2).ToArray() })
        {
            var gifFrames = new GifFrames();
            Assert.Equal(GifFrames.LoadingState.FAILED, gifFrames.Load(new MemoryStream(bytes), new GifFrames.Config()));
            Assert.Equal(0, gifFrames.GetFrameCount());
            Assert.False(gifFrames.GetNextFrame(out _, out _, out _, out _, out _, out _));
        }
    }

    [Fact]
    public void CacheIsWrittenThenReusedForTheSameConfigOnly()
    {
        // A fresh folder named by a GUID, so no earlier cache can be found.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        var config = new GifFrames.Config { CacheTextureToPath = folder };
        Load("frames.gif", config);
        // A cache is expected as one .json file plus one "-N.tex" file per texture, sharing the
        // .json file's base name.
        var json = Directory.GetFiles(folder, "*.json").Single();
        var atlas = json.Replace(".json", "-1.tex");
        Assert.True(File.Exists(json.Replace(".json", "-0.tex")));

        // Frame 1's bottom-left pixel is the first cell pixel of row 1 in the atlas: 12 + 1 pixels
        // after the 8-byte header.
        var bytes = File.ReadAllBytes(atlas);
        Array.Copy(new byte[] { 1, 2, 3, 4 }, 0, bytes, 8 + 13 * 4, 4);
        File.WriteAllBytes(atlas, bytes);

        // Loading again with the same config must read the edited file, which the changed pixel
        // proves.
        Assert.Equal(new Color32(1, 2, 3, 4), Pixel(Load("frames.gif", config), 1, 0, 3));
        // A different config must not reuse the cache, so the atlas is rebuilt from the GIF: three
        // textures and the original yellow pixel.
        var other = Load("frames.gif", new GifFrames.Config { CacheTextureToPath = folder, EnableAtlas = false });
        Assert.Equal(3, other.GetTextureCount());
        Assert.Equal(Yellow, Pixel(other, 1, 0, 3));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void GetNextFrameWrapsAndDisposeDestroysTextures()
    {
        var gifFrames = Load("frames.gif", new GifFrames.Config());
        var textures = gifFrames.GetLoadedTextures();
        // Select is lazy: the four GetNextFrame calls run in order only when ToArray is called,
        // and the fourth wraps back to frame 0.
        var offsets = Enumerable.Range(0, 4).Select(_ =>
        {
            Assert.True(gifFrames.GetNextFrame(out var texture, out var x, out var y, out _, out _, out var delay));
            return (Array.IndexOf(textures, texture), x, delay);
        });
        Assert.Equal(new[] { (0, 0, 0.1f), (1, 1, 0.2f), (1, 7, 0.3f), (0, 0, 0.1f) }, offsets.ToArray());

        gifFrames.Dispose();
        // After Dispose, none of the loaded textures may still be live.
        Assert.Empty(Resources.FindObjectsOfTypeAll<Texture2D>().Intersect(textures));
    }

    [Fact]
    public void LoaderAppliesEachDisposalAndTheTransparentIndex()
    {
        // 4x4 screen: a red frame (disposal NONE); a 2x2 lime image at 0,0 whose pixel 1,1 is
        // transparent (BACKGND); a 2x2 blue image at 2,2 (RESTORE); a white pixel at 0,3 (LEAVE);
        // a yellow pixel at 3,0. All but the first come with local colour tables.
        var gifFrames = Load("disposal.gif", new GifFrames.Config { EnableAtlas = false });

        // Frame 1: lime drawn over red, with red showing through the transparent pixel 1,1 and
        // left untouched at 3,3.
        Assert.Equal(new[] { Lime, Red, Red }, new[] { Pixel(gifFrames, 1, 0, 0), Pixel(gifFrames, 1, 1, 1), Pixel(gifFrames, 1, 3, 3) });
        // Frame 2: BACKGND clears frame 1's 2x2 area to Clear before blue is drawn at 2,2.
        Assert.Equal(new[] { Clear, Clear, Blue }, new[] { Pixel(gifFrames, 2, 0, 0), Pixel(gifFrames, 2, 1, 1), Pixel(gifFrames, 2, 3, 3) });
        // Frame 3: RESTORE puts back what frame 2 covered, so 3,3 is red again, while 0,0 stays
        // cleared.
        Assert.Equal(new[] { Red, White, Clear }, new[] { Pixel(gifFrames, 3, 3, 3), Pixel(gifFrames, 3, 0, 3), Pixel(gifFrames, 3, 0, 0) });
        // Frame 4: LEAVE keeps the white pixel, and yellow is added.
        Assert.Equal(new[] { White, Yellow }, new[] { Pixel(gifFrames, 4, 0, 3), Pixel(gifFrames, 4, 3, 0) });
    }

    [Fact]
    public void LoaderDecodesAnInterlacedImageOfManyColours()
    {
        // 32x32, interlaced, 256 colours: the LZW codes grow past 9 bits.
        var gifFrames = Load("colors.gif", new GifFrames.Config());

        for (var y = 0; y < 32; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                // The expected index wraps as a byte: x = 31, y = 31 gives 279 -> 23 and colour
                // (23, 232, 161); checking every row also catches interlaced rows put in the wrong
                // order.
                var i = (byte)(x * 8 + y);
                Assert.Equal(new Color32(i, (byte)(255 - i), (byte)(i * 7), 255), Pixel(gifFrames, 0, x, y));
            }
        }
    }
}
