using System;
using velreza.DeepLinking;

namespace Galnovik.Services
{
    /// <summary>
    /// The platform's deep-link source: raises LinkReady once an opened link has been read.
    /// </summary>
    public interface IPlatformDeepLinker
    {
        event EventHandler<DeepLinkInfo> LinkReady;
        void OnLinkReady(DeepLinkInfo info);
    }
}
