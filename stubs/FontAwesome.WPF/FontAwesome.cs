// Stand-in for the FontAwesome.WPF control library, which no registry here serves: a plain text
// element with the icons VALREFEN's windows use. It draws no icon font and does not animate.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF;

public enum FontAwesomeIcon { None, Plane, Globe, Spinner }

public class FontAwesome : TextBlock
{
    public FontAwesomeIcon Icon { get; set; }

    public bool Spin { get; set; }
}
