using Xunit;
namespace RecoverDesk.Tests {
 public class SmokeTests { [Fact] public void Version() { Assert.Equal("1.0.0", BuildInfo.Version); } }
}
