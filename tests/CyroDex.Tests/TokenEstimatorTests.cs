namespace CyroDex.Tests;

public class TokenEstimatorTests
{
    [Fact]
    public void Placeholder() { }
}
