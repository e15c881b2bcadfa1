namespace VelteVo.Tests;

public class SmokeTests
{
    [Fact]
    public void Builds() => Assert.Equal(Edition.Reaper, Enum.Parse<Edition>("Reaper"));
}
