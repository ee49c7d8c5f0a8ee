using Xunit;

// Both programs start from the example host (V1, P1).
public class StartJobTests
{
    [Fact]
    public void ViewerHomeShowsTheTabs()
    {
        var r = Host.Start("viewer", "", "400 shot {dir}/home.txt\n401 quit\n");
        Assert.Equal(0, r.Code);
        var screen = r.Screen("home.txt");
        foreach (var tab in new[] { "Watch", "Favorites", "Recent", "Settings", "Credits", "Load Replay by Code" })
            Assert.Contains(" " + tab + "\n", screen);
    }
}
