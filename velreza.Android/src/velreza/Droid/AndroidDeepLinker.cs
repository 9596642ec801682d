/*
 * A lazily created singleton that publishes deep-link information. Platform code calls OnLinkReady
 * with a DeepLinkInfo, and every handler added through LinkReady receives it.
 */
using System;
using Galnovik.Services;
using velreza.DeepLinking;
using Xamarin.Forms;
using AndroidNet = Android.Net;

namespace velreza.Droid
{
    public class AndroidDeepLinker : IPlatformDeepLinker
    {
        private static AndroidDeepLinker _instance;
        public static AndroidDeepLinker Instance
        {
            get
            {
                if (_instance == null) _instance = new AndroidDeepLinker();
                return _instance;
            }
        }

        /// <summary>
        /// The backing event is static, so handlers attached through any instance share one list;
        /// the LinkReady accessors route into it.
        /// </summary>
        private static event EventHandler<DeepLinkInfo> linkReady;

        public event EventHandler<DeepLinkInfo> LinkReady
        {
            add { linkReady += value; }
            remove { linkReady -= value; }
        }

        public void OnLinkReady(DeepLinkInfo info)
        {
            linkReady?.Invoke(this, info);
        }
    }
}
