/*
 * Horizontal and vertical alignment choices, where Stretch is zero, so an enum's default value is
 * Stretch.
 */
namespace NorvoZo
{
    public enum AlignX
    {
        Stretch = 0,
        Left = 1,
        Center = 2,
        Right = 3
    }

    public enum AlignY
    {
        Stretch = 0,
        Top = 1,
        Center = 2,
        Bottom = 3
    }
}
