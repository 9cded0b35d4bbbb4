/*
 * Holds four brushes for a button's hover and disabled looks; each is a plain settable property
 * that stays null until assigned.
 */
using System.Windows.Media;

namespace TelteVan.App.Utils
{
    public class ButtonColors
    {
        public Brush HoverColor { get; set; }
        public Brush DisabledColor { get; set; }
        public Brush DisabledBorderColor { get; set; }
        public Brush DisabledTextColor { get; set; }
    }
}
