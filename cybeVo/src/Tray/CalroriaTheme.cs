/*
 * Defines the shared primary brand colour used by the tray windows.
 */
using System.Drawing;

namespace cybeVo.Tray;

internal static class CalroriaTheme
{
    public static readonly Color Primary =
        Color.FromArgb(26, 95, 110);
}
