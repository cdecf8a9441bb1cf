using Xunit;

namespace EasyTrainingTalks.Tests;

public class SelfCheckTests
{
    [Fact]
    public void TheRulesPassTheirOwnSelfCheck()
    {
        var failures = TalkRules.SelfCheck();
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }
}
