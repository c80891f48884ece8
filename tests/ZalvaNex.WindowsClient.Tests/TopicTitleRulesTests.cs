/*
 * Pins TopicTitleRules. A title is valid when its trimmed length is at least three and at most
 * MaxLength. WithSuffix appends " (n)" and cuts the title so the result stays within MaxLength.
 */
using ZalvaNex.Common;

namespace ZalvaNex.WindowsClient.Tests;

public class TopicTitleRulesTests {
    [Theory]
    [InlineData(null, false)]
    [InlineData("  ab  ", false)]
    [InlineData(" abc ", true)]
    public void HasValidLength_ChecksTheTrimmedLengthAgainstTheMinimum(string? title, bool expected) {
        Assert.Equal(expected, TopicTitleRules.HasValidLength(title));
    }

    [Fact]
    public void HasValidLength_RefusesATitleOverTheMaximum() {
        Assert.True(TopicTitleRules.HasValidLength(new string('a', TopicTitleRules.MaxLength)));
        Assert.False(TopicTitleRules.HasValidLength(new string('a', TopicTitleRules.MaxLength + 1)));
    }

    [Fact]
    public void WithSuffix_CutsTheTitleSoTheResultStaysWithinTheMaximum() {
        var result = TopicTitleRules.WithSuffix(new string('a', TopicTitleRules.MaxLength), 12);

        Assert.Equal(TopicTitleRules.MaxLength, result.Length);
        Assert.EndsWith("a (12)", result);
    }

    [Fact]
    public void WithSuffix_NeverSplitsASurrogatePair() {
        // The emoji's two chars sit at MaxLength - 5 and MaxLength - 4. With " (2)" taking four
        // chars, keeping MaxLength - 4 chars would end on the lone high surrogate, so the emoji is
        // dropped whole, one char under the maximum.
        var title = new string('a', TopicTitleRules.MaxLength - 5) + "\U0001F600" + "bbb";

        var result = TopicTitleRules.WithSuffix(title, 2);

        Assert.Equal(new string('a', TopicTitleRules.MaxLength - 5) + " (2)", result);
    }
}
