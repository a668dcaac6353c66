using Dalneto.Core;

namespace Dalneto.Tests;

public class L10nTests
{
    [Fact]
    public void FormatFillsArguments() => Assert.Equal("Значение: 5", L10n.Format("Значение: {0}", 5));
}
