/*
 * Checks the Modelfile presets against their own validator, along with the validator's error order
 * and line numbering, and the unit Format.Bytes picks.
 */
namespace LLMForgeUltimate.Tests;

public class PresetAndFormatTests
{
    [Fact]
    public void EveryPresetPassesValidate()
    {
        Assert.NotEmpty(ModelfilePresets.All);
        foreach (var (name, text) in ModelfilePresets.All)
            Assert.True(ModelfilePresets.Validate(text).Valid, name);
    }

    [Fact]
    public void ValidateReportsMissingFromFirstThenOneBasedLines()
    {
        // The missing FROM error comes first, then line errors numbered from one with blank lines
        // counted. A bare SYSTEM fails, but a # comment does not.
        var (valid, errors) = ModelfilePresets.Validate("PARAMETER temperature 0.1\r\n\r\nbogus line\r\nSYSTEM\r\n# note");
        Assert.False(valid);
        Assert.Equal(["A FROM instruction is required.", "Line 3: unknown instruction.", "Line 4: unknown instruction."], errors);
        Assert.True(ModelfilePresets.Validate("  from llama3\r\nsystem Be brief.").Valid);
    }

    [Theory]
    [InlineData(1536L, "1.5 KB")]
    [InlineData(2048L, "2 KB")]
    [InlineData(3L << 50, "3072 TB")]
    public void BytesPicksTheUnit(long value, string expected) => Assert.Equal(expected, Format.Bytes(value));
}
