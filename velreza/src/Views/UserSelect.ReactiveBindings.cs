/*
 * Connects the user-selection page's controls to its view model with ReactiveUI bindings, so the
 * view model decides what shows and what runs on each tap. The constructor builds the named
 * controls first, then registers an activation block that attaches every binding. Most bindings
 * are one-way, pushing view model values to visibility, text, color, item lists and commands. The
 * three environment checkboxes are two-way, so user choices flow back into one shared view model
 * property.
 */
using System.Reactive;
using System.Reactive.Disposables;
using ReactiveUI;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galnovik.Services.User.Authentication;
using velreza.Controls;
using velreza.ViewModels;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserSelect : GalnovikPageBase
    {
        public UserSelect()
        {
            InitializeComponent();

            // The block runs each time the page is activated. Each binding is added to the
            // disposable so it is torn down on deactivation; without this, every later activation
            // would stack another copy of each binding.
            this.WhenActivated(disposable =>
            {
                this.OneWayBind(ViewModel, view => view.ShowBubbles,
                    view => view.ProdChooserCard.IsVisible)
                    .DisposeWith(disposable);
                
                this.OneWayBind(ViewModel, view => view.SeesGo,
                     view => view.EnvsPage.IsVisible)
                    .DisposeWith(disposable);

                // Prod, Dev and Staging checkboxes are all two-way bound to the same ChosenWorld
                // property. A change from any one of them writes back to it and is then reflected
                // on the other two.
                this.Bind(ViewModel, view2 => view2.ChosenWorld,
                    view => view.ProdChosen.IsChecked)
                    .DisposeWith(disposable);

                // Each checkbox also gets the same ChangeWorldCommand, so a checked change runs
                // one shared handler whichever environment was picked.
                this.OneWayBind(ViewModel, view2 => view2.ChangeWorldCommand,
                    view => view.ProdChosen.CheckedChangeCommand)
                    .DisposeWith(disposable);

                this.Bind(ViewModel, view2 => view2.ChosenWorld,
                    view => view.DevChosen.IsChecked)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view2 => view2.ChangeWorldCommand,
                    view => view.DevChosen.CheckedChangeCommand)
                    .DisposeWith(disposable);

                // The user list is shown only while PROD is true, separate from the environment
                // chooser and environments page, which follow ShowBubbles and SeesGo.
                this.OneWayBind(ViewModel, view => view.PROD,
                        view => view.UsersPage.IsVisible)
                    .DisposeWith(disposable);

                this.Bind(ViewModel, view2 => view2.ChosenWorld,
                    view => view.StagingChosen.IsChecked)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view2 => view2.ChangeWorldCommand,
                    view => view.StagingChosen.CheckedChangeCommand)
                    .DisposeWith(disposable);

                // Tapping an item in the repeater runs LoginUserCommand, and the items come from
                // Users on the next binding.
                this.OneWayBind(ViewModel, view => view.LoginUserCommand,
                        view => view.UserRepeater.ItemTappedCommand)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.Users,
                        view => view.UserRepeater.ItemsSource)
                    .DisposeWith(disposable);

                // The remove button is visible only in profile-management mode. Its command comes
                // from RemoveUserCommand.
                this.OneWayBind(ViewModel, view => view.ManagingProfiles,
                        view => view.RemoveUserButton.IsVisible)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.RemoveUserCommand,
                        view => view.RemoveUserButton.Command)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.ShowPageArrows,
                        view => view.LeftPage.IsVisible)
                    .DisposeWith(disposable);

                // Both arrows run the same ChangePageCommand and share ShowPageArrows for
                // visibility. Only their colors are bound separately, through LeftArrowColor and
                // RightArrowColor.
                this.OneWayBind(ViewModel, view => view.ChangePageCommand,
                        view => view.LeftPage.Command)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.LeftArrowColor,
                        view => view.LeftPage.TextColor)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.ShowPageArrows,
                        view => view.RightPage.IsVisible)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.ChangePageCommand,
                        view => view.RightPage.Command)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.RightArrowColor,
                        view => view.RightPage.TextColor)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.ManageProfilesCommand,
                        view => view.ManageUsersButton.Command)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.ShowManageProfiles,
                   view => view.ManageUsersButton.IsVisible)
                   .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.ManageProfilesText,
                        view => view.ManageUsersButton.Text)
                    .DisposeWith(disposable);

                // The login container, with its back, sign-up and login buttons, is shown only
                // while LoginPath is true.
                this.OneWayBind(ViewModel, view => view.LoginPath,
                        view => view.LoginContainer.IsVisible)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.PathBackCommand,
                        view => view.PathBack.Command)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.SignUpCommand,
                        view => view.SignupButton.Command)
                    .DisposeWith(disposable);

                this.OneWayBind(ViewModel, view => view.LoginCommand,
                        view => view.LoginButton.Command)
                    .DisposeWith(disposable);

                // InputTransparent true lets touches pass through TouchBlocker to the controls
                // beneath. So touches are blocked only while DeepLinkBlocker is false.
                this.OneWayBind(ViewModel, view => view.DeepLinkBlocker,
                        view => view.TouchBlocker.InputTransparent)
                    .DisposeWith(disposable);
            });
        }
    }
}
