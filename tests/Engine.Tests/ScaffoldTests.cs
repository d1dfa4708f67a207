using Xunit;

namespace Engine.Tests
{
    public class ScaffoldTests
    {
        [Fact]
        public void EngineAssemblyLoads()
        {
            Assert.NotNull(typeof(Engine.EngineX).Assembly);
        }
    }
}
