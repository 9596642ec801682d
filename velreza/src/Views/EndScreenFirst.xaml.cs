/*
 * Partial page class that exposes its binding context typed as EndScreenViewModel.
 */
using System.ComponentModel;
using velreza.Controls;
using velreza.ViewModels;

namespace velreza.Views
{
    [DesignTimeVisible(true)]
    public partial class EndScreenFirst : TopBarPageBase
    {
        /// <summary>
        /// Hides the base property; the as cast yields null for unset or differently typed
        /// contexts.
        /// </summary>
        public new EndScreenViewModel BindingContext => base.BindingContext as EndScreenViewModel;
    }
}
