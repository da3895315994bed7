using Xunit;

public class SmokeTests
{
    [Fact]
    public void Loads()
    {
        Game.Start();
        Assert.Contains("RunevaultStorage 0.6.0 loaded", Game.Log.ToString());
    }
}
