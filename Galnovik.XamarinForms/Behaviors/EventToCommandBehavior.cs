/*
 * On attach, the behavior looks up the named event on the element's runtime type by reflection and
 * subscribes a delegate of that event's handler type, bound to OnEventRaised. On detach, it
 * removes that delegate and the context handler. It also copies the element's binding context into
 * itself whenever that context changes. EventName must be set before the behavior is attached,
 * because it is read only at that moment.
 */
using System;
using System.Reflection;
using System.Windows.Input;
using Xamarin.Forms;

namespace Galnovik.XamarinForms.Behaviors
{
    /// <summary>
    /// Runs Command when the element raises the event named EventName, with the event's args as
    /// the command parameter. The behavior takes the element's binding context, so Command can be
    /// bound to the element's view model.
    /// </summary>
    public class EventToCommandBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty EventNameProperty =
            BindableProperty.Create(nameof(EventName), typeof(string), typeof(EventToCommandBehavior), null);

        public static readonly BindableProperty CommandProperty =
            BindableProperty.Create(nameof(Command), typeof(ICommand), typeof(EventToCommandBehavior), null);

        /// <summary>
        /// Kept so OnBindingContextChanged can read the element's new context after it is replaced.
        /// </summary>
        VisualElement associatedObject;
        /// <summary>
        /// Both the event and the delegate are stored because RemoveEventHandler needs the very
        /// delegate instance that was added.
        /// </summary>
        EventInfo eventInfo;
        Delegate eventHandler;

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

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            associatedObject = bindable;
            BindingContext = bindable.BindingContext;
            bindable.BindingContextChanged += OnBindingContextChanged;

            // If EventName names no event on this type, eventInfo is null and the next line
            // throws.
            eventInfo = bindable.GetType().GetRuntimeEvent(EventName);
            // Binding OnEventRaised to any handler type works when that type's args derive from
            // EventArgs, since delegate parameters are contravariant.
            eventHandler = GetType().GetTypeInfo().GetDeclaredMethod(nameof(OnEventRaised)).CreateDelegate(eventInfo.EventHandlerType, this);
            eventInfo.AddEventHandler(bindable, eventHandler);
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            eventInfo.RemoveEventHandler(bindable, eventHandler);
            bindable.BindingContextChanged -= OnBindingContextChanged;
            associatedObject = null;
            base.OnDetachingFrom(bindable);
        }

        void OnBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = associatedObject.BindingContext;
        }

        void OnEventRaised(object sender, EventArgs e)
        {
            var command = Command;
            // The event args go to CanExecute as well, so a command can refuse a particular event.
            if (command != null && command.CanExecute(e))
                command.Execute(e);
        }
    }
}
