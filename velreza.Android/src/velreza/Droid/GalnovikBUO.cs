using BranchXamarinSDK;
using Prism;

namespace velreza.Droid
{
    ///<summary>Custom Application class that implements the Branch 
    ///Interface for handling user session initialization events.</summary>
    public class GalnovikBUO : App, IBranchBUOSessionInterface
    {
        public GalnovikBUO(IPlatformInitializer initializer) : base(initializer)
        {
        }

        /// <summary>
        /// Branch session callbacks are accepted and ignored.
        /// </summary>
        public void InitSessionComplete(BranchUniversalObject buo, BranchLinkProperties blp)
        {
        }

        public void SessionRequestError(BranchError error)
        {
        }

    }

}
