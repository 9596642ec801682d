// What a user reads on the page that is showing: the texts of its labels, buttons and entries
// (an entry's placeholder while it is empty), in the order of the page's visual tree.
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

static class PageText
{
    /// <summary>The page on top: the last modal page, else the main page.</summary>
    public static Page Showing(Application application)
    {
        var mainPage = application?.MainPage;
        return mainPage?.Navigation.ModalStack.LastOrDefault() ?? mainPage;
    }

    public static List<string> Texts(Element element)
    {
        var texts = new List<string>();
        Collect(element, texts);
        return texts;
    }

    /// <summary>"ClassName: text | text | …"</summary>
    public static string Describe(Page page) => page == null ? "(no page)" : $"{page.GetType().Name}: {string.Join(" | ", Texts(page))}";

    static void Collect(Element element, List<string> texts)
    {
        if (element is VisualElement visual && !visual.IsVisible)
            return;
        string text = element is Label label ? label.FormattedText?.ToString() ?? label.Text : Property(element, "Text");
        if (string.IsNullOrWhiteSpace(text))
            text = Property(element, "Placeholder");
        if (!string.IsNullOrWhiteSpace(text) && !(element is Page))
            texts.Add(text.Trim());

        // Headless, a list makes no item views: they are made here from its template, as the platform would.
        if (element is ItemsView items && items.ItemsSource != null && items.ItemTemplate != null)
            foreach (var item in items.ItemsSource)
                Collect(Item(items.ItemTemplate, item, items), texts);
        // A ListView's header view is no logical child of it: it shows above the items.
        if (element is ListView { Header: View header } headed)
        {
            header.Parent ??= headed;
            Collect(header, texts);
        }
        if (element is ListView list && list.ItemsSource != null && list.ItemTemplate != null)
            foreach (var item in list.ItemsSource)
                Collect(Item(list.ItemTemplate, item, list), texts);

        foreach (var child in ((IElementController)element).LogicalChildren.ToList())
            Collect(child, texts);
    }

    static Element Item(DataTemplate template, object item, BindableObject container)
    {
        if (template is DataTemplateSelector selector)
            template = selector.SelectTemplate(item, container);
        var content = template.CreateContent();
        var element = content is ViewCell cell ? cell.View : (Element)content;
        element.BindingContext = item;
        return element;
    }

    static string Property(object element, string name) =>
        (string)element.GetType().GetProperties().FirstOrDefault(p => p.Name == name && p.PropertyType == typeof(string) && p.GetIndexParameters().Length == 0)?.GetValue(element);
}
