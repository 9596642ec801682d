// Stand-in for Segment's Analytics.NET/Analytics.Xamarin (not served here): the members velreza calls.
namespace Segment.Model
{
    /// <summary>Per-call options; only the anonymous id is set by the app.</summary>
    public class Options
    {
        public Options SetAnonymousId(string anonymousId)
        {
            return this;
        }
    }
}
