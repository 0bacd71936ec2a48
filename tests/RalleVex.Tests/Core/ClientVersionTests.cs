/*
 * Version text with a point or a comma parses to hundredths, so 1.50 and 1,50 both give 150.
 */
using RalleVex.Core.Services;

namespace RalleVex.Tests.Core;

public class ClientVersionTests
{
    [Theory]
    [InlineData("1.50")]
    [InlineData("1,50")]
    public void VersionTextWithPointOrCommaGivesHundredths(string text)
    {
        Assert.Equal(150, ClientVersionCodec.ParseVersionString(text));
    }
}
