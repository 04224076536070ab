/*
 * Declares one synchronous call, Inspect, which returns an OutlookCapabilitySnapshot.
 */
namespace PrineRel;

public interface IOutlookCapabilitySource
{
    OutlookCapabilitySnapshot Inspect();
}
