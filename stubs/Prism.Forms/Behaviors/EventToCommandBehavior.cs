// Stand-in for Prism.Forms (not served here): runs a command when the named event of the element fires.
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Prism.Behaviors
{
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior), propertyChanged: OnEventNameChanged);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior));

        public static readonly BindableProperty CommandParameterProperty =
            BindableProperty.Create(nameof(CommandParameter), typeof(object), typeof(EventToCommandBehavior));

        VisualElement associatedObject;
        EventInfo eventInfo;
        Delegate handler;

        public string EventName
        {
            get => (string)GetValue(EventNameProperty);
            set => SetValue(EventNameProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            associatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;
            AddEventHandler();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            RemoveEventHandler();
            bindable.BindingContextChanged -= OnBindingContextChanged;
            BindingContext = null;
            associatedObject = null;
            base.OnDetachingFrom(bindable);
        }

        static void OnEventNameChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var behavior = (EventToCommandBehavior)bindable;
            if (behavior.associatedObject != null)
            {
                behavior.RemoveEventHandler();
                behavior.AddEventHandler();
            }
        }

        void AddEventHandler()
        {
            if (string.IsNullOrEmpty(EventName))
            {
                return;
            }
            eventInfo = associatedObject.GetType().GetRuntimeEvent(EventName)
                ?? throw new ArgumentException($"EventToCommandBehavior: {associatedObject.GetType().Name} has no event '{EventName}'.");
            handler = typeof(EventToCommandBehavior).GetTypeInfo().GetDeclaredMethod(nameof(OnEventRaised)).CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(associatedObject, handler);
        }

        void RemoveEventHandler()
        {
            if (eventInfo != null)
            {
                eventInfo.RemoveEventHandler(associatedObject, handler);
                eventInfo = null;
                handler = null;
            }
        }

        void OnBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = associatedObject.BindingContext;
        }

        /// <summary>
        /// Only CommandParameter reaches the command here, and the event arguments are dropped;
        /// Prism's behavior can instead build the parameter from the event arguments through its
        /// EventArgsParameterPath or EventArgsConverter properties, which this stub does not have.
        /// </summary>
        void OnEventRaised(object sender, EventArgs e)
        {
            var command = Command;
            var parameter = CommandParameter;
            if (command != null && command.CanExecute(parameter))
            {
                command.Execute(parameter);
            }
        }
    }
}
