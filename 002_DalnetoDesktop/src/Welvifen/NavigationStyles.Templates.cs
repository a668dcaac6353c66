using Avalonia.Controls;
using Avalonia.Controls.Primitives;

namespace Welvifen;

public static partial class NavigationStyles
{
    private static Control BuildExpanderTemplate(Expander owner, INameScope scope) => throw new NotImplementedException();
    private static Control BuildDisclosureTemplate(ToggleButton owner, INameScope scope) => throw new NotImplementedException();
    private static Control BuildScrollBarTemplate(ScrollBar owner, INameScope scope) => throw new NotImplementedException();
}
