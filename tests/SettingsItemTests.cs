/*
 * Checks how SettingsItem parses text into a value, keeps or rejects it against its limits, and
 * formats raw four-byte values by data type. The item helper sets the limits and the default from
 * four-byte integers, with the default equal to the minimum. floatBits passes float limits as
 * their raw bit pattern in that same integer form.
 */
using DeviceClasses;
using Xunit;

public class SettingsItemTests
{
    static SettingsItem item(SettingsDataType type, int min, int max)
    {
        SettingsItem item = new SettingsItem { Type = (int)type };
        item.SetMinMaxDefFromFourBytes(min, max, min);
        return item;
    }

    static int floatBits(float f) => BitConverter.SingleToInt32Bits(f);

    /// <summary>
    /// Each row gives the type, limits, input text, whether the text is accepted, and the resulting
    /// Value. A minimum of 1 with a maximum of 0 sets no limit, and a UInt32 maximum of -1 has the
    /// bit pattern of 4294967295. Hex text is read without a prefix and shown as eight upper-case
    /// digits, and "100" is 256, above 0xFF. Boolean text is trimmed and matched
    /// case-insensitively.
    /// </summary>
    [Theory]
    [InlineData(SettingsDataType.Int32, -5, 5, "-5", true, "-5")]
    [InlineData(SettingsDataType.Int32, -5, 5, "6", false, null)]
    [InlineData(SettingsDataType.Int32, 1, 0, "123456", true, "123456")]
    [InlineData(SettingsDataType.Int32, 0, 10, "x", false, null)]
    [InlineData(SettingsDataType.UInt32, 0, -1, "4294967295", true, "4294967295")]
    [InlineData(SettingsDataType.UInt32, 10, 20, "9", false, null)]
    [InlineData(SettingsDataType.Boolean, 0, 1, " TRUE ", true, "true")]
    [InlineData(SettingsDataType.Boolean, 1, 1, "false", false, null)]
    [InlineData(SettingsDataType.Hex, 0, 0xFFFF, "ff", true, "000000FF")]
    [InlineData(SettingsDataType.Hex, 0, 0xFF, "100", false, null)]
    [InlineData(SettingsDataType.Hex, 1, 0, "ABCD", true, "0000ABCD")]
    [InlineData(SettingsDataType.String, 1, 0, "any text", true, "any text")]
    [InlineData(SettingsDataType.Date, 1, 0, "2026", false, null)]
    public void SetValueParsesAndChecksTheLimits(SettingsDataType type, int min, int max, string text, bool accepted, string value)
    {
        SettingsItem setting = item(type, min, max);
        Assert.Equal(accepted, setting.SetValue(text));
        // A rejected text leaves HasChanged false and Value null.
        Assert.Equal(accepted, setting.HasChanged);
        Assert.Equal(value, setting.Value);
    }

    [Fact]
    public void FloatValuesTakeCommaOrPointAndHonourTheLimits()
    {
        SettingsItem setting = item(SettingsDataType.Float, floatBits(0.5f), floatBits(2.5f));
        // A comma is accepted as the decimal separator.
        Assert.True(setting.SetValue("1,25"));
        Assert.Equal(1.25f, setting.GetValueAsObject());
        // 2.75 lies above the 2.5 maximum, so it is refused and 1.25 stays.
        Assert.False(setting.SetValue("2.75"));
        Assert.Equal(1.25f, setting.GetValueAsObject());
    }

    [Fact]
    public void NoLimitWhenMinimumIsOneAndMaximumZero()
    {
        SettingsItem setting = item(SettingsDataType.Int32, 1, 0);
        // With no limit set, both limits read as empty strings.
        Assert.Equal("", setting.Minimum);
        Assert.Equal("", setting.Maximum);
        Assert.True(setting.SetValue("-1000"));
    }

    /// <summary>
    /// The expected objects must also match in boxed type, so UInt32 and Hex give uint and Version
    /// gives the dotted string. Version 0x04010200 reads byte by byte from the highest as 4.1.2.0.
    /// Boolean turns any non-zero value, such as 2, into true.
    /// </summary>
    [Theory]
    [InlineData(SettingsDataType.Int32, -7, "-7", -7)]
    [InlineData(SettingsDataType.UInt32, -1, "4294967295", 4294967295u)]
    [InlineData(SettingsDataType.Version, 0x04010200, "4.1.2.0", "4.1.2.0")]
    [InlineData(SettingsDataType.Boolean, 2, "true", true)]
    [InlineData(SettingsDataType.Hex, 0xAB, "000000AB", 0xABu)]
    public void FourByteValuesFormatByType(SettingsDataType type, int fourBytes, string text, object value)
    {
        SettingsItem setting = new SettingsItem { Type = (int)type };
        setting.SetValueFromFourByte(fourBytes);
        Assert.Equal(text, setting.Value);
        Assert.Equal(value, setting.GetValueAsObject());
        // Loading a raw value does not count as a change.
        Assert.False(setting.HasChanged);
    }
}
