// Stand-in for Prism.Forms (not served here): AutowireViewModel creates a page's view model through
// the container (with a navigation service bound to the page) and sets it as the BindingContext.
using System.Runtime.CompilerServices;
using Prism.Ioc;
using Prism.Navigation;
using Xamarin.Forms;

namespace Prism.Mvvm
{
    public static class ViewModelLocator
    {
        static readonly ConditionalWeakTable<BindableObject, object> autowired = new ConditionalWeakTable<BindableObject, object>();

        public static readonly BindableProperty AutowireViewModelProperty =
            BindableProperty.CreateAttached("AutowireViewModel", typeof(bool?), typeof(ViewModelLocator), null, propertyChanged: OnAutowireViewModelChanged);

        public static bool? GetAutowireViewModel(BindableObject bindable) => (bool?)bindable.GetValue(AutowireViewModelProperty);

        public static void SetAutowireViewModel(BindableObject bindable, bool? value) => bindable.SetValue(AutowireViewModelProperty, value);

        static void OnAutowireViewModelChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Setting the property back to true after false does nothing here, because the table
            // keeps the first autowire; Prism's locator would resolve a fresh view model.
            if ((bool?)newValue != true || !(ContainerLocator.Container is PrismContainer container)
                || autowired.TryGetValue(bindable, out _))
            {
                return;
            }
            var viewModelType = container.GetViewModelType(bindable.GetType());
            if (viewModelType == null)
            {
                return;
            }
            autowired.Add(bindable, null);
            bindable.BindingContext = container.Resolve(viewModelType, new PageNavigationService(container, bindable as Page));
        }
    }
}
