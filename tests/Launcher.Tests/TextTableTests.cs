using PEClassic.Localisation;
using Xunit;

namespace PEClassic.Tests;

public class TextTableTests
{
    [Fact]
    public void WordPutsNestedLinesIntoWords()
    {
        TextTable table = TextTable.Parse("{\"k\": \"{0} left\", \"of\": \"{0} of {1}\"}", "en", "test");
        Assert.Equal("3 left", table.Word(new TextLine("k", 3)));
        Assert.Equal("3 left of 5", table.Format("of", new TextLine("k", 3), 5));
    }
}
