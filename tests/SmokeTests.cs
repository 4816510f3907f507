using Xunit;

namespace AutodeskZenlaTro.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void BuildHoldsTogether() => Assert.True(true);
    }
}
