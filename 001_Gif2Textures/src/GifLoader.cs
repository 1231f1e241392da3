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
