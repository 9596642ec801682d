using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Xamarin.Forms;

namespace velreza.Tests.App
{
    /// <summary>
    /// Finding and tapping elements of a page as a user would (call on the main thread). Headless, a
    /// list makes no item views: they are made from its template and parented to the list, as the
    /// platform would, so their bindings (also RelativeSource ones) resolve.
    /// </summary>
    public static class Ui
    {
        /// <summary>Every visible element under <paramref name="root"/>, depth-first, list items included.</summary>
        public static IEnumerable<Element> All(Element root)
        {
            if (root is VisualElement visual && !visual.IsVisible)
                yield break;
            yield return root;
            // Headless, a list's header and footer views are not attached to it: they are, as the platform's list does.
            if (root is StructuredItemsView structured)
                foreach (var view in new[] { structured.Header, structured.Footer }.OfType<View>().Where(v => v.Parent == null))
                    structured.AddLogicalChild(view);
            if (root is ItemsView items && items.ItemsSource != null && items.ItemTemplate != null)
                foreach (var item in items.ItemsSource.Cast<object>().ToList())
                    foreach (var e in All(Item(items.ItemTemplate, item, items)))
                        yield return e;
            // A ListView's header view is no logical child of it: it shows above the items.
            if (root is ListView { Header: View header } headed)
            {
                header.Parent ??= headed;
                foreach (var e in All(header))
                    yield return e;
            }
            if (root is ListView list && list.ItemsSource != null && list.ItemTemplate != null)
                foreach (var item in list.ItemsSource.Cast<object>().ToList())
                    foreach (var e in All(Item(list.ItemTemplate, item, list)))
                        yield return e;
            foreach (var child in ((IElementController)root).LogicalChildren.ToList())
                foreach (var e in All(child))
                    yield return e;
        }

        public static T Find<T>(Element root, Func<T, bool> condition = null) where T : Element =>
            All(root).OfType<T>().FirstOrDefault(e => condition == null || condition(e));

        /// <summary>The view made for the list item whose data (BindingContext) matches.</summary>
        public static View ItemView(Element root, Func<object, bool> data) =>
            All(root).OfType<View>().FirstOrDefault(v => v.Parent is ItemsView or ListView && v.BindingContext != null && data(v.BindingContext));

        /// <summary>The element showing <paramref name="text"/> (a label's, button's or entry's text).</summary>
        public static Element WithText(Element root, string text) =>
            All(root).FirstOrDefault(e => Text(e) == text);

        /// <summary>Whether <paramref name="text"/> shows; if not, turns to the next page ("&gt;", as UserSelect's profiles come six to a page). For a wait.</summary>
        public static bool PageTo(Element root, string text)
        {
            if (WithText(root, text) != null)
                return true;
            if (WithText(root, ">") != null)
                TapText(root, ">");
            return false;
        }

        /// <summary>Taps <paramref name="element"/>: a button is clicked, a tap gesture fires, a custom control runs its command;
        /// a control made of views (a back button's image and overlay button) is tapped on the first button or gesture in it.</summary>
        public static void Tap(Element element)
        {
            if (!TryTap(element) && !All(element).Skip(1).Any(TryTapView))
                throw new InvalidOperationException($"{element.GetType().Name} offers no tap.");
        }

        /// <summary>Taps what shows <paramref name="text"/>: the element itself, or the nearest tappable around it (a tile's overlay button).</summary>
        public static void TapText(Element root, string text)
        {
            var element = WithText(root, text) ?? throw new InvalidOperationException($"Nothing shows \"{text}\".");
            for (var e = element; e != null && e != root.Parent; e = e.Parent)
            {
                var view = All(e).Concat(Cell(e)).FirstOrDefault(v => v is IButtonController || v is View w && w.GestureRecognizers.OfType<TapGestureRecognizer>().Any());
                if (view != null)
                {
                    if (!TryTapView(view))
                        throw new InvalidOperationException($"\"{text}\" is disabled.");
                    return;
                }
                if (TryCommand(e))
                    return;
            }
            throw new InvalidOperationException($"Nothing to tap at \"{text}\".");
        }

        /// <summary>The other views in <paramref name="e"/>'s grid cell (a row's overlay button), before the rest of the grid.</summary>
        static IEnumerable<Element> Cell(Element e) => e.Parent is Grid grid && e is View v
            ? grid.Children.Where(c => c != v && Covers(Grid.GetRow(c), Grid.GetRowSpan(c), Grid.GetRow(v)) && Covers(Grid.GetColumn(c), Grid.GetColumnSpan(c), Grid.GetColumn(v))).SelectMany(All)
            : Enumerable.Empty<Element>();

        static bool Covers(int start, int span, int at) => start <= at && at < start + span;

        /// <summary>Types <paramref name="text"/> into the entry whose placeholder is <paramref name="placeholder"/>.</summary>
        public static void Type(Element root, string placeholder, string text)
        {
            var holder = All(root).FirstOrDefault(e => Property(e, "Placeholder") == placeholder) ?? throw new InvalidOperationException($"No entry \"{placeholder}\".");
            (holder as InputView ?? All(holder).OfType<InputView>().First()).SetValue(InputView.TextProperty, text);
        }

        /// <summary>The user taps into <paramref name="view"/> (an entry): it takes the focus, as the platform gives it, raising Focused.</summary>
        public static void Focus(VisualElement view) => view.SetValue(VisualElement.IsFocusedPropertyKey, true);

        static bool TryTap(Element element) => TryTapView(element) || TryCommand(element);

        /// <summary>A button or a view with a tap gesture.</summary>
        static bool TryTapView(Element element)
        {
            if (element is VisualElement visual && !visual.IsEnabled)
                return false;
            if (element is IButtonController button)
            {
                button.SendClicked();
                return true;
            }
            if (element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault() is { } tap)
            {
                tap.SendTapped(view);
                return true;
            }
            return false;
        }

        /// <summary>A custom control with no tap API: its bound Command runs with its own CommandParameter.</summary>
        static bool TryCommand(Element element)
        {
            var parameterProperty = element.GetType().GetProperty("CommandParameter");
            if (parameterProperty != null && element.GetType().GetProperty("Command")?.GetValue(element) is ICommand command)
            {
                var parameter = parameterProperty.GetValue(element);
                if (command.CanExecute(parameter))
                    command.Execute(parameter);
                return true;
            }
            return false;
        }

        static Element Item(DataTemplate template, object item, Element container)
        {
            if (template is DataTemplateSelector selector)
                template = selector.SelectTemplate(item, container);
            var content = template.CreateContent();
            var element = content is ViewCell cell ? cell.View : (Element)content;
            element.BindingContext = item;
            element.Parent = container;
            return element;
        }

        static string Text(Element e) => e is Label label ? label.FormattedText?.ToString() ?? label.Text : Property(e, "Text");

        static string Property(object element, string name) =>
            element.GetType().GetProperties().FirstOrDefault(p => p.Name == name && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)?.GetValue(element) as string;
    }
}
