/*
 * Checks that backend error text becomes an ApiException error code, with unmatched text giving
 * -1, and that TryGetDetail returns null for a JSON body without the field but still returns a
 * value for text that isn't JSON.
 */
using GalvoGarritixDLL.Models;
using GalvoGarritixDLL.Utils;
using Xunit;

namespace DorleLix.Tests.Galvo;

public class ApiErrorTests
{
    [Fact]
    public void Backend_messages_map_to_codes_and_unknown_ones_to_minus_one()
    {
        Assert.Equal(4, new ApiException("could not connect to the lmc controller.", 500).ErrorCode);
        Assert.Equal(-1, new ApiException("Something else", 500).ErrorCode);
    }

    [Fact]
    public void Detail_is_read_from_the_error_body_or_left_null()
    {
        Assert.Null(Helpers.TryGetDetail("{\"other\":1}"));
        Assert.NotNull(Helpers.TryGetDetail("not json"));
    }
}
