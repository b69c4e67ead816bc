using GalroRio.Model;

namespace GalroRio.Tests;

public class ModelTests
{
    [Fact]
    public void Paper_LandscapeA4()
    {
        Assert.Equal(297, new Paper { Format = "A4", Orientation = "Landscape" }.Size.Width, 2);
    }
}
