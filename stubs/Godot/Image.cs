// Stand-in for the Godot engine: Image, 8-bit pixels kept in memory, saved as real PNG files.
using System.IO.Compression;

namespace Godot;

public class Image : Resource
{
    /// <summary>
    /// Only two of Godot's many image formats exist here, and Channels counts four bytes per pixel
    /// for anything but Rgb8.
    /// </summary>
    public enum Format
    {
        Rgb8 = 4,
        Rgba8 = 5,
    }

    int width, height;
    Format format;
    byte[] data = System.Array.Empty<byte>();

    internal Image() { }

    int Channels => format == Format.Rgb8 ? 3 : 4;

    /// <summary>
    /// useMipmaps is ignored, so no mipmap levels are reserved, unlike Godot.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format)
    {
        var image = new Image { width = width, height = height, format = format };
        image.data = new byte[width * height * image.Channels];
        return image;
    }

    internal Image Copy()
    {
        var image = (Image)MemberwiseClone();
        image.data = (byte[])data.Clone();
        return image;
    }

    public int GetWidth() => width;
    public int GetHeight() => height;

    public void Fill(Color color)
    {
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                SetPixel(x, y, color);
    }

    public void SetPixel(int x, int y, Color color)
    {
        if (!InBounds(x, y)) return;
        int i = (y * width + x) * Channels;
        data[i] = Color.ToByte(color.R);
        data[i + 1] = Color.ToByte(color.G);
        data[i + 2] = Color.ToByte(color.B);
        if (Channels == 4) data[i + 3] = Color.ToByte(color.A);
    }

    public Color GetPixel(int x, int y)
    {
        if (!InBounds(x, y)) return new Color(0f, 0f, 0f, 0f);
        int i = (y * width + x) * Channels;
        return new Color(data[i] / 255f, data[i + 1] / 255f, data[i + 2] / 255f,
            Channels == 4 ? data[i + 3] / 255f : 1f);
    }

    bool InBounds(int x, int y)
    {
        if (x >= 0 && y >= 0 && x < width && y < height) return true;
        GD.PushError($"Image pixel ({x}, {y}) is out of bounds ({width}x{height}).");
        return false;
    }

    // Writes an 8-bit RGBA PNG; res:// and user:// paths are resolved.
    public Error SavePng(string path)
    {
        if (width <= 0 || height <= 0) return Error.Failed;
        string file = path.StartsWith("res://") || path.StartsWith("user://") ? ProjectSettings.GlobalizePath(path) : path;

        var raw = new byte[height * (1 + width * 4)];
        int o = 0;
        for (int y = 0; y < height; y++)
        {
            raw[o++] = 0; // filter: none
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * Channels;
                raw[o++] = data[i];
                raw[o++] = data[i + 1];
                raw[o++] = data[i + 2];
                // An Rgb8 image gets an opaque alpha byte per pixel, since the header always says
                // RGBA; Godot saves Rgb8 images as three-channel PNGs.
                raw[o++] = Channels == 4 ? data[i + 3] : (byte)255;
            }
        }
        byte[] compressed;
        using (var buffer = new MemoryStream())
        {
            using (var zlib = new ZLibStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                zlib.Write(raw, 0, raw.Length);
            compressed = buffer.ToArray();
        }

        var header = new byte[13];
        WriteUInt32(header, 0, (uint)width);
        WriteUInt32(header, 4, (uint)height);
        header[8] = 8;  // bit depth
        header[9] = 6;  // colour type: RGBA
        try
        {
            using var stream = File.Create(file);
            stream.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
            WriteChunk(stream, "IHDR", header);
            WriteChunk(stream, "IDAT", compressed);
            WriteChunk(stream, "IEND", System.Array.Empty<byte>());
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
        {
            GD.PushError($"Can't save PNG at path: '{path}'.");
            return Error.CantOpen;
        }
    }

    static void WriteChunk(Stream stream, string type, byte[] body)
    {
        var head = new byte[8];
        WriteUInt32(head, 0, (uint)body.Length);
        for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        uint crc = Crc(0xFFFFFFFFu, head, 4, 4);
        crc = Crc(crc, body, 0, body.Length) ^ 0xFFFFFFFFu;
        var tail = new byte[4];
        WriteUInt32(tail, 0, crc);
        stream.Write(head);
        stream.Write(body);
        stream.Write(tail);
    }

    static void WriteUInt32(byte[] to, int at, uint value)
    {
        to[at] = (byte)(value >> 24);
        to[at + 1] = (byte)(value >> 16);
        to[at + 2] = (byte)(value >> 8);
        to[at + 3] = (byte)value;
    }

    static uint[] crcTable;

    static uint Crc(uint crc, byte[] bytes, int start, int count)
    {
        if (crcTable == null)
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            crcTable = table;
        }
        for (int i = start; i < start + count; i++) crc = crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
        return crc;
    }
}
