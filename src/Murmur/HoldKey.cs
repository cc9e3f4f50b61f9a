namespace Murmur;

/// <summary>A key that can be held to dictate. The first in All is the default.</summary>
internal sealed class HoldKey
{
    public readonly string Id, Label;
    /// <summary>The virtual-key code as the low-level hook reports it, left and right told apart.</summary>
    public readonly int Vk;

    HoldKey(string id, string label, int vk)
    {
        Id = id;
        Label = label;
        Vk = vk;
    }

    public static readonly HoldKey[] All =
    {
        new("right-ctrl", "Right Ctrl", 0xA3),
        new("right-alt", "Right Alt", 0xA5),
        new("f8", "F8", 0x77),
        new("caps-lock", "Caps Lock", 0x14),
    };
}
