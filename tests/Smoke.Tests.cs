namespace ObriTro.Tests;

public class SmokeTests
{
    [Fact]
    public void Builds() => Assert.Equal(3, "abc".Length);
}
