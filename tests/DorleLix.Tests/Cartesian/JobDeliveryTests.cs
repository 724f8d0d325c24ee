using DorleLix.Modules.Cartesian.Services.Machine;
using Xunit;

namespace DorleLix.Tests.Cartesian;

public class JobDeliveryTests
{
    [Theory]
    [InlineData(false, true, false, JobDelivery.Streaming)]
    [InlineData(true, false, true, JobDelivery.SdCard)]
    [InlineData(true, true, false, JobDelivery.SdCard)]
    [InlineData(true, true, true, JobDelivery.Streaming)]
    public void Card_runs_the_job_unless_there_is_none_or_USB_streaming_is_preferred(
        bool hasSdCard, bool isUsb, bool preferUsbStreaming, JobDelivery expected)
    {
        Assert.Equal(expected, CartesianJobDelivery.Decide(hasSdCard, isUsb, preferUsbStreaming));
    }
}
