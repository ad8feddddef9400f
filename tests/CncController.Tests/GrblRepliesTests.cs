/*
 * Checks parsing of Grbl replies: setting lines, start-up banners, and error and alarm codes. It
 * also checks how a setting's reported value decides the form a new value is written in.
 */
using GrblCore;

namespace CncController.Tests;

public class GrblRepliesTests
{
    [Fact]
    public void SettingLinesKeepTheValueAsReported()
    {
        // The value and the text in parentheses are kept apart, and the trailing \r is dropped.
        Assert.True(GrblSetting.TryParse("$0=10 (step pulse, usec)\r", out var s));
        Assert.Equal(new GrblSetting(0, "10", "step pulse, usec"), s);
        // Spaces around '=' are allowed. The value is kept exactly as reported, even when it is
        // not a number, and the description is null without parentheses.
        Assert.True(GrblSetting.TryParse("$100 = 0B6mm/min", out s));
        Assert.Equal(new GrblSetting(100, "0B6mm/min", null), s);
        Assert.False(GrblSetting.TryParse("error:3", out _));
        // The setting number must be digits, so "$N0=" is rejected.
        Assert.False(GrblSetting.TryParse("$N0=", out _));
    }

    [Fact]
    public void SettingValuesAreNormalisedToTheSettingsForm()
    {
        // The reported "10" has no decimal point, so new values must be whole numbers. "2.0" is
        // accepted as "2", while 1.5, 65536 and -1 are rejected.
        var flag = new GrblSetting(3, "10", null);
        Assert.Equal("2", flag.Normalize(" 2.0 "));
        Assert.Null(flag.Normalize("1.5"));
        Assert.Null(flag.Normalize("65536"));
        Assert.Null(flag.Normalize("-1"));

        // The reported "669.000" makes the setting decimal. A comma is read as the decimal point,
        // a whole number gains ".0", and more than six decimals are rounded to six.
        var rate = new GrblSetting(132, "669.000", null);
        Assert.Equal("675.25", rate.Normalize("675,25"));
        Assert.Equal("10.0", rate.Normalize("10"));
        Assert.Equal("1.123457", rate.Normalize("1.1234567"));
        Assert.Null(rate.Normalize("abc"));
        Assert.Equal("$132=675.25", rate.SetCommand("675.25"));
    }

    [Fact]
    public void BannersGiveTheVersionAndWhatItCanDo()
    {
        // Surrounding whitespace and the line end are trimmed, and the version's text keeps the
        // banner without them.
        Assert.True(GrblVersion.TryParseBanner(" Grbl 0.8c ['$' for help]\r\n", out var v));
        Assert.Equal(new GrblVersion(0, 8, 'c', "Grbl 0.8c ['$' for help]"), v);
        Assert.False(v.UsesSpindleSpeed);

        Assert.True(GrblVersion.TryParseBanner("Grbl 0.9j", out v));
        Assert.True(v.UsesSpindleSpeed);

        // "GrblHAL" is accepted as a banner, and the letter is lower-cased. IsAtLeast compares
        // major then minor: 1.1 is at least 0.9 but below 1.2 and 2.0.
        Assert.True(GrblVersion.TryParseBanner("GrblHAL 1.1F ['$' for help]", out v));
        Assert.Equal((1, 1, (char?)'f'), (v.Major, v.Minor, v.Letter));
        Assert.True(v.IsAtLeast(0, 9));
        Assert.False(v.IsAtLeast(1, 2));
        Assert.False(v.IsAtLeast(2, 0));

        Assert.True(GrblVersion.TryParseBanner("Grbl 1.1", out v));
        Assert.Null(v.Letter);
        // The banner must start the line, so a bracketed message that contains one does not count.
        Assert.False(GrblVersion.TryParseBanner("[MSG:Grbl 1.1f]", out _));
    }

    [Fact]
    public void ErrorAndAlarmCodesNeedAPlainNumber()
    {
        // The code follows the colon, and the \r is trimmed.
        Assert.True(GrblResponse.TryGetErrorCode("error:20\r", out var code));
        Assert.Equal(20, code);
        Assert.True(GrblResponse.TryGetAlarmCode("alarm:1", out code));
        Assert.Equal(1, code);
        // A missing colon, a negative number or the wrong prefix all give false.
        Assert.False(GrblResponse.TryGetErrorCode("error", out _));
        Assert.False(GrblResponse.TryGetErrorCode("error:-1", out _));
        Assert.False(GrblResponse.TryGetAlarmCode("error:1", out _));
    }
}
