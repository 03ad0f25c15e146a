// Stand-in for the Godot engine: Texture2D and ImageTexture (pixels kept as an Image, never drawn).
namespace Godot;

public class Texture2D : Resource
{
    public virtual Image GetImage() => null;
    public virtual int GetWidth() => GetImage()?.GetWidth() ?? 0;
}

public class ImageTexture : Texture2D
{
    Image image;

    internal ImageTexture() { }

    public static ImageTexture CreateFromImage(Image image) => new() { image = image?.Copy() };

    public override Image GetImage() => image?.Copy();
    public override int GetWidth() => image?.GetWidth() ?? 0;
}
