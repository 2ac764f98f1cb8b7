/*
 * Checks that TextTable reads a flat JSON object of strings, fills {n} holes with arguments and
 * nested TextLines, shows a missing key in brackets, and refuses broken tables with the reason and
 * the line.
 */
using PEClassic.Localisation;
using Xunit;

namespace PEClassic.Tests;

public class TextTableTests
{
    [Fact]
    public void WordPutsNestedLinesIntoWords()
    {
        TextTable table = TextTable.Parse("{\"k\": \"{0} left\", \"of\": \"{0} of {1}\"}", "en", "test");
        // A TextLine is a key with its arguments; passed as an argument to Format, it is worded
        // first, giving "3 left" inside "{0} of {1}".
        Assert.Equal("3 left", table.Word(new TextLine("k", 3)));
        Assert.Equal("3 left of 5", table.Format("of", new TextLine("k", 3), 5));
        Assert.Equal(string.Empty, table.Word(default));
    }

    [Fact]
    public void AHoleInATableShowsItsKeyInBrackets()
    {
        TextTable table = TextTable.Parse("\uFEFF{ \"a\\u0041\": \"{1} of {0}\\n\" }", "en", "test");
        Assert.Equal("5 of 3\n", table.Format("aA", 3, 5));
        Assert.Equal("[b]", table["b"]);
        Assert.Equal("[a]", TextTable.Empty("en")["a"]);
        // Both a default TextLine and an empty one word to the empty string rather than to a
        // bracketed key.
        Assert.Equal(string.Empty, TextTable.Parse("{}", "en", "test").Word(new TextLine()));
    }

    [Theory]
    [InlineData("{\"a\": \"1\", \"a\": \"2\"}", "the key a is given twice")]
    [InlineData("{\"a\": \"1\"} {}", "text after the object on line 1")]
    [InlineData("{\"a\": \"1\",\n}", "expected '\"' on line 2")]
    [InlineData("{\"a\": 1}", "expected '\"'")]
    [InlineData("{\"a\": \"\\q\"}", "an unknown escape \\q")]
    [InlineData("{\"a\": \"1", "an unterminated string")]
    public void ABrokenTableIsRefusedWithWhereItBroke(string json, string why)
    {
        // The InvalidDataException message says what broke and, where it can, on which line.
        Assert.Contains(why, Assert.Throws<InvalidDataException>(() => TextTable.Parse(json, "en", "en.json")).Message);
    }
}
