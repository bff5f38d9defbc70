using Xunit;
namespace CopyCourier.Tests {
	public class SmokeTests { [Fact] public void Runs() { Assert.True(true); } }
}
