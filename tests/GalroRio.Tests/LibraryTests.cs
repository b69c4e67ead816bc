/*
 * Loads the template library from a local server named by OBRD_LIBRARY_URL, then stops that server
 * and expects the same 26 templates back with online false.
 */
using GalroRio.Data;
using GalroRio.Stubs;

namespace GalroRio.Tests;

public class LibraryTests
{
    [Fact]
    public async Task Library_OnlineThenFromCache()
    {
        var server = StubServer.StartOnFreePort();
        Environment.SetEnvironmentVariable("OBRD_LIBRARY_URL", server.Url + "library.json");
        try
        {
            // Online: the template for a newer app and the broken one are left out.
            var (items, online) = await Library.GetAsync();
            Assert.True(online);
            Assert.Equal(26, items.Count);
            Assert.Equal(["lib-delivery-note", "lib-payment-voucher", "lib-picking-list", "lib-envelope"], items.Where(t => !t.Bundled).Select(t => t.Key));

            // With the server gone, the second call cannot download anything, so its 26 items must
            // come from what the first call kept.
            server.Dispose();
            (items, online) = await Library.GetAsync();
            Assert.False(online);
            Assert.Equal(26, items.Count);
        }
        finally
        {
            server.Dispose();
            Environment.SetEnvironmentVariable("OBRD_LIBRARY_URL", null);
        }
    }
}
