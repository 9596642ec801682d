/*
 * Builds the profile page and connects its controls to the view model once, right after the XAML
 * loads: statistic tiles take text, metric and label values, a boolean flag switches their colour
 * direction, the results list gets a code-built item template, and the filter controls follow the
 * view model's commands and selection. Every subscription is added to BindingDisposables, so
 * disposing that collection detaches the page from the view model.
 */
using System;
using System.Reactive.Linq;
using velreza.Controls;
using velreza.Infrastructure;
using velreza.ViewModels;
using ReactiveUI;
using Xamarin.Forms;

namespace velreza.Views
{
    public partial class Profile
    {
        public Profile()
        {
            InitializeComponent();
            // The bindings refer to XAML-named controls such as GoodHits and ResultsList, so they
            // must be wired after InitializeComponent has created them.
            WireBindings();
        }

        private void WireBindings()
        {
            this.OneWayBind(ViewModel, x => x.GoodHits, x => x.GoodHits.Text).DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.GoodHitsChange, x => x.GoodHits.Metric).DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.GoodHitsDiff, x => x.GoodHits.Label).DisposeWith(BindingDisposables);

            // GO is watched through this.ViewModel, so a replaced view model is followed too;
            // ObserveOn moves the ReverseGreen write onto the UI thread.
            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => GoodHits.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.AvgForce, x => x.AvgForce.Text).DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgForce.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.AvgForceChange, x => x.AvgForce.Metric).DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgForce.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.AvgForceDiff, x => x.AvgForce.Label).DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgForce.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgVelocity.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.AvgVelocity, x => x.AvgVelocity.Text).DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgVelocity.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.AvgVelocityChange, x => x.AvgVelocity.Metric).DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgVelocity.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.AvgVelocityDiff, x => x.AvgVelocity.Label).DisposeWith(BindingDisposables);

            this.WhenAnyValue(x => x.ViewModel.GO)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(value => AvgVelocity.ReverseGreen = value)
                .Subscribe()
                .DisposeWith(BindingDisposables);
            // This subscription is attached to the view model instance present at this moment, not
            // through the page's ViewModel property, and it has no ObserveOn, so ShowResults runs
            // on whichever thread raises the change.
            ViewModel.WhenAnyValue(x => x.ShowingResults)
                .Subscribe(value => ShowResults(value))
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.ResultsDisplay, x => x.ResultsList.ItemsSource).DisposeWith(BindingDisposables);
            // Each list row is a grid that holds one ProfileResult; the row's binding context is
            // one item from ResultsDisplay.
            ResultsList.ItemTemplate = new DataTemplate(() =>
            {
                var grid = new Grid();
                var resultView = new ProfileResult
                {
                    Margin = new Thickness(10, 0, 10, 24),
                };
                // The delete and tap commands are not on the row item, so they are found on the
                // nearest ancestor whose binding context is a ProfileViewModel and read once
                // (OneTime).
                resultView.SetBinding(ProfileResult.DeleteCommandProperty, new Binding("DeleteWorkoutCommand", BindingMode.OneTime, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ProfileViewModel))));
                // The "." path passes the whole row item as the result entry.
                resultView.SetBinding(ProfileResult.ResultEntryProperty, new Binding("."));
                resultView.SetBinding(ProfileResult.TapCommandProperty, new Binding("TapWorkoutCommand", BindingMode.OneTime, source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ProfileViewModel))));
                grid.Children.Add(resultView);
                grid.HeightRequest = 148;
                // A headless grid is dropped from the native view tree by Xamarin.Forms compressed
                // layout, which lightens each row while keeping the fixed 148 height.
                CompressedLayout.SetIsHeadless(grid, true);
                return grid;
            });

            this.OneWayBind(ViewModel, x => x.FilterChipCommand, x => x.FilterChips.Command).DisposeWith(BindingDisposables);
            // This is a two-way binding, so chip selections made in the UI are written back to
            // ActiveFilters.
            this.Bind(ViewModel, x => x.ActiveFilters, x => x.FilterChips.SelectedItems).DisposeWith(BindingDisposables);

            // Switch follows the CanExecute stream of whichever command is current; CombineLatest
            // emits once both sources have produced a value. For example, CanExecute false with
            // CurrentSortingMethod 2 still gives true, so the button stays visible while a sort is
            // active.
            this.WhenAnyValue(x => x.ViewModel.FilterButtonCommand)
                .Select(x => x.CanExecute).Switch()
                .CombineLatest(this.WhenAnyValue(x => x.ViewModel.CurrentSortingMethod), (CanExecute, CurrentSortingMethod) => CanExecute || CurrentSortingMethod > 0)
                .ObserveOn(RxApp.MainThreadScheduler)
                .Do(x => FilterButton.IsVisible = x)
                .Subscribe()
                .DisposeWith(BindingDisposables);

            this.OneWayBind(ViewModel, x => x.FilterButtonCommand, x => x.FilterButton.Command).DisposeWith(BindingDisposables);

            // The method group receives each ShowNoHistory value, including the current one at
            // subscription.
            ViewModel.WhenAnyValue(x => x.ShowNoHistory)
                .Subscribe(ShowNoHistory)
                .DisposeWith(BindingDisposables);
        }
    }
}
