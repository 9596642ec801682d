// Stand-in for the Branch Xamarin SDK (not served here): the session callback interface and the types
// it passes, plain (no link data is made here).
namespace BranchXamarinSDK
{
    public interface IBranchBUOSessionInterface
    {
        void InitSessionComplete(BranchUniversalObject buo, BranchLinkProperties blp);

        void SessionRequestError(BranchError error);
    }

    public class BranchUniversalObject
    {
    }

    public class BranchLinkProperties
    {
    }

    public class BranchError
    {
    }
}
