namespace Tests;
public class Smoke { [Fact] public void Builds() => Assert.NotNull(typeof(EvviRio.Settings)); }
