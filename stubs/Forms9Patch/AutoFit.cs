// Stand-in for Forms9Patch (not served here): the members velreza calls.
// How a Forms9Patch.Label fits its text; the fitting itself belongs to the platform renderer.
namespace Forms9Patch
{
    public enum AutoFit
    {
        None,
        Width,
        Lines,
    }
}
