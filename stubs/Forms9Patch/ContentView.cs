// Stand-in for Forms9Patch (not served here): the members velreza calls.
// The Forms9Patch content view: a Frame (border, outline, shadow) holding one Content view.
namespace Forms9Patch
{
    public class ContentView : Frame
    {
    }
}
