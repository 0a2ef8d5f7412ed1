// Stand-in for the Unity engine (TextMeshPro: TMPro option enums): plain.
using System;

namespace TMPro
{
    [Flags]
    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        Left,
        Center,
        MidlineLeft,
        MidlineRight,
        BottomLeft
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }
}
