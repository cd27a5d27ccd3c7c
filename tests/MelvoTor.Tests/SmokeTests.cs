using Xunit;
namespace MelvoTor.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Lists() { Assert.Equal(2, new MelvoTor.Data.AddInManager().GetDataTypeList().Count); }
    }
}
