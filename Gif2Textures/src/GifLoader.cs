using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;


/// <summary>
/// GIF disposal codes as read from the graphic control extension.
/// </summary>
enum DisposalMethod
{
    NONE = 0x00,
    LEAVE = 0x01,
    BACKGND = 0x02,
    RESTORE = 0x03,
}

struct GifImageDesc
{
    public int Delay;
    public DisposalMethod Dispose;
    public int Transparent;
    public int Left;
    public int Top;
    public int Width;
    public int Height;
    public byte[] ColorMap;
    public byte[] ImageData;
}


/// <summary>
/// Decodes a GIF (87a or 89a) and composes its images, one after another, into texture pixels.
/// </summary>
class Loader
{
    private readonly List<GifImageDesc> m_Images = new List<GifImageDesc>();
    private byte[] m_Data;
    private int m_Position;
    private int m_Width;
    private int m_Height;
    private int m_NextImage;
    private Color32[] m_Canvas;
    private Color32[] m_RestoreCanvas;

    /// <summary>
    /// Read the whole GIF from the stream's current position.
    /// </summary>
    /// <param name="stream">The gif stream.</param>
    /// <returns>False if the stream is not a GIF, is cut short or holds no image.</returns>
    public bool Load(Stream stream)
    {
        var memory = new MemoryStream();
        stream.CopyTo(memory);
        m_Data = memory.ToArray();
        try
        {
            var signature = Encoding.ASCII.GetString(ReadBytes(6));
            if (signature != "GIF87a" && signature != "GIF89a")
            {
                return false;
            }
            m_Width = ReadUInt16();
            m_Height = ReadUInt16();
            var screenFlags = ReadByte();
            // background colour index and pixel aspect ratio
            ReadBytes(2);
            var globalColorMap = ReadColorMap(screenFlags);
            var control = new GifImageDesc { Transparent = -1 };
            var block = ReadByte();
            // 0x3B is the trailer; any other unknown block ends the data too.
            while (block == 0x21 || block == 0x2C)
            {
                if (block == 0x21)
                {
                    var label = ReadByte();
                    var data = ReadSubBlocks();
                    // The graphic control extension applies to the next image only.
                    if (label == 0xF9 && data.Length >= 4)
                    {
                        control.Dispose = (DisposalMethod)((data[0] >> 2) & 0x07);
                        control.Delay = data[1] | (data[2] << 8);
                        control.Transparent = (data[0] & 0x01) != 0 ? data[3] : -1;
                    }
                }
                else
                {
                    var image = control;
                    image.Left = ReadUInt16();
                    image.Top = ReadUInt16();
                    image.Width = ReadUInt16();
                    image.Height = ReadUInt16();
                    var imageFlags = ReadByte();
                    image.ColorMap = ReadColorMap(imageFlags) ?? globalColorMap;
                    var minCodeSize = ReadByte();
                    if (minCodeSize > 11)
                    {
                        return false;
                    }
                    image.ImageData = Decode(minCodeSize, ReadSubBlocks(), image.Width * image.Height);
                    if ((imageFlags & 0x40) != 0)
                    {
                        image.ImageData = Deinterlace(image.ImageData, image.Width, image.Height);
                    }
                    m_Images.Add(image);
                    control = new GifImageDesc { Transparent = -1 };
                }
                block = ReadByte();
            }
        }
        catch (EndOfStreamException)
        {
            return false;
        }
        m_Canvas = new Color32[m_Width * m_Height];
        return m_Images.Count > 0;
    }

    /// <summary>
    /// Return the count of images in the GIF.
    /// </summary>
    public int GetFrameCount()
    {
        return m_Images.Count;
    }

    /// <summary>
    /// Return the width of the GIF's logical screen.
    /// </summary>
    public int GetFrameWidth()
    {
        return m_Width;
    }

    /// <summary>
    /// Return the height of the GIF's logical screen.
    /// </summary>
    public int GetFrameHeight()
    {
        return m_Height;
    }

    /// <summary>
    /// Compose the next image onto the screen and draw the screen, scaled by nearest neighbour, into a rectangle of the texture.
    /// </summary>
    /// <param name="colors">The texture's pixels, row 0 at the bottom.</param>
    /// <param name="textureWidth">The width of the texture.</param>
    /// <param name="textureHeight">The height of the texture.</param>
    /// <param name="offsetX">The offset from left to where the frame should be drawn in the texture.</param>
    /// <param name="offsetY">The offset from bottom to where the frame should be drawn in the texture.</param>
    /// <param name="width">The width of the frame in the texture.</param>
    /// <param name="height">The height of the frame in the texture.</param>
    /// <param name="delay">The delay of the frame in seconds.</param>
    /// <param name="isValidPixel">Whether any pixel drawn into the rectangle is transparent.</param>
    public void GetNextFrame(Color32[] colors, int textureWidth, int textureHeight, int offsetX, int offsetY, int width, int height, out float delay, out bool isValidPixel)
    {
        if (m_NextImage > 0)
        {
            var previous = m_Images[m_NextImage - 1];
            if (previous.Dispose == DisposalMethod.BACKGND)
            {
                for (var y = previous.Top; y < previous.Top + previous.Height && y < m_Height; ++y)
                {
                    for (var x = previous.Left; x < previous.Left + previous.Width && x < m_Width; ++x)
                    {
                        m_Canvas[y * m_Width + x] = new Color32();
                    }
                }
            }
            else if (previous.Dispose == DisposalMethod.RESTORE)
            {
                m_Canvas = m_RestoreCanvas;
            }
        }

        var image = m_Images[m_NextImage++];
        if (image.Dispose == DisposalMethod.RESTORE)
        {
            m_RestoreCanvas = (Color32[])m_Canvas.Clone();
        }
        for (var y = 0; y < image.Height && image.Top + y < m_Height; ++y)
        {
            for (var x = 0; x < image.Width && image.Left + x < m_Width; ++x)
            {
                int index = image.ImageData[y * image.Width + x];
                if (index != image.Transparent && image.ColorMap != null && index * 3 + 2 < image.ColorMap.Length)
                {
                    m_Canvas[(image.Top + y) * m_Width + image.Left + x] = new Color32(image.ColorMap[index * 3], image.ColorMap[index * 3 + 1], image.ColorMap[index * 3 + 2], 255);
                }
            }
        }

        delay = image.Delay / 100f;
        isValidPixel = false;
        for (var y = 0; y < height; ++y)
        {
            // The GIF's top row goes to the top of the rectangle.
            var screenRow = (height - 1 - y) * m_Height / height * m_Width;
            for (var x = 0; x < width; ++x)
            {
                var color = m_Canvas[screenRow + x * m_Width / width];
                colors[(offsetY + y) * textureWidth + offsetX + x] = color;
                isValidPixel |= color.a == 0;
            }
        }
    }

    private byte ReadByte()
    {
        if (m_Position >= m_Data.Length)
        {
            throw new EndOfStreamException();
        }
        return m_Data[m_Position++];
    }

    private int ReadUInt16()
    {
        return ReadByte() | (ReadByte() << 8);
    }

    private byte[] ReadBytes(int count)
    {
        if (m_Position + count > m_Data.Length)
        {
            throw new EndOfStreamException();
        }
        var bytes = new byte[count];
        System.Array.Copy(m_Data, m_Position, bytes, 0, count);
        m_Position += count;
        return bytes;
    }

    /// <summary>
    /// Read the colour table that the flags announce: 2^(n+1) RGB entries. Return null if there is none.
    /// </summary>
    private byte[] ReadColorMap(int flags)
    {
        return (flags & 0x80) != 0 ? ReadBytes(3 << ((flags & 0x07) + 1)) : null;
    }

    /// <summary>
    /// Read data sub-blocks up to the empty block that ends them, joined together.
    /// </summary>
    private byte[] ReadSubBlocks()
    {
        var data = new MemoryStream();
        int size;
        while ((size = ReadByte()) > 0)
        {
            data.Write(ReadBytes(size), 0, size);
        }
        return data.ToArray();
    }

    /// <summary>
    /// Decode GIF's LZW data into colour indices. Codes grow from minCodeSize + 1 up to 12 bits.
    /// Pixels that the data does not reach stay at index 0.
    /// </summary>
    private static byte[] Decode(int minCodeSize, byte[] data, int pixelCount)
    {
        var pixels = new byte[pixelCount];
        var clearCode = 1 << minCodeSize;
        var prefix = new int[4096];
        var suffix = new byte[4096];
        var stack = new byte[4097];
        for (var i = 0; i < clearCode; ++i)
        {
            suffix[i] = (byte)i;
        }
        var codeSize = minCodeSize + 1;
        var nextCode = clearCode + 2;
        var previous = -1;
        var first = 0;
        var bits = 0;
        var buffer = 0;
        var position = 0;
        var pixel = 0;
        while (pixel < pixelCount)
        {
            while (bits < codeSize && position < data.Length)
            {
                buffer |= data[position++] << bits;
                bits += 8;
            }
            if (bits < codeSize)
            {
                break;
            }
            var code = buffer & ((1 << codeSize) - 1);
            buffer >>= codeSize;
            bits -= codeSize;
            if (code == clearCode)
            {
                codeSize = minCodeSize + 1;
                nextCode = clearCode + 2;
                previous = -1;
                continue;
            }
            // The end code, or a code that the table cannot hold yet, ends the data.
            if (code == clearCode + 1 || code > nextCode || (previous < 0 && code > clearCode))
            {
                break;
            }
            var top = 0;
            var current = code;
            if (code == nextCode)
            {
                // The code being defined is the previous string plus its own first index.
                stack[top++] = (byte)first;
                current = previous;
            }
            while (current >= clearCode)
            {
                stack[top++] = suffix[current];
                current = prefix[current];
            }
            first = current;
            stack[top++] = (byte)first;
            if (previous >= 0 && nextCode < 4096)
            {
                prefix[nextCode] = previous;
                suffix[nextCode] = (byte)first;
                nextCode++;
                if (nextCode == 1 << codeSize && codeSize < 12)
                {
                    codeSize++;
                }
            }
            previous = code;
            while (top > 0 && pixel < pixelCount)
            {
                pixels[pixel++] = stack[--top];
            }
        }
        return pixels;
    }

    /// <summary>
    /// Put the rows of an interlaced image, stored in four passes, back in top-to-bottom order.
    /// </summary>
    private static byte[] Deinterlace(byte[] data, int width, int height)
    {
        var rows = new byte[data.Length];
        var starts = new[] { 0, 4, 2, 1 };
        var steps = new[] { 8, 8, 4, 2 };
        var source = 0;
        for (var pass = 0; pass < 4; ++pass)
        {
            for (var y = starts[pass]; y < height; y += steps[pass])
            {
                System.Array.Copy(data, source++ * width, rows, y * width, width);
            }
        }
        return rows;
    }
}
