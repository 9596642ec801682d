/*
 * Fills the stack with one SuggestedContent card per item of a bindable Content list, rebuilding
 * every child whenever the list property changes, then raises ContentSet.
 */
using System;
using System.Collections.Generic;
using Galnovik.Services.Content;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContentStack : StackLayout
    {
        #region Events
        public event EventHandler ContentSet;
        #endregion Events

        #region Properties
        /// <summary>
        /// The change callback runs only when a different value is assigned, so adding items to the
        /// same list in place creates no new cards.
        /// </summary>
        public static BindableProperty ItemSourceProperty = BindableProperty.Create("ItemSource", typeof(List<Content>), typeof(ContentStack), null, propertyChanged: ItemSourcePropertyChanged);
        public List<Content> ItemSource
        {
            get => (List<Content>)GetValue(ItemSourceProperty);
            set => SetValue(ItemSourceProperty, value);
        }

        /// <summary>
        /// Read only while cards are built, so set it before ItemSource; changing it later leaves
        /// existing cards at their old width.
        /// </summary>
        public double ContentWidth { get; set; }
        #endregion Properties

        #region Init
        public ContentStack()
        {
            InitializeComponent();
        }
        #endregion Init

        #region Functions
        private static void ItemSourcePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var obj = (ContentStack)bindable;
            if (obj != null)
            {
                // Existing children are removed, so assigning a new list replaces the old cards.
                // A null list leaves the stack empty.
                obj.Children.Clear();
                foreach (var content in (List<Content>)newValue ?? new List<Content>())
                {
                    obj.Children.Add(new SuggestedContent { Content = content, WidthRequest = obj.ContentWidth, MinimumWidthRequest = obj.ContentWidth });
                }

                // Raised after every card is added, even for a null or empty list.
                obj.ContentSet?.Invoke(obj, EventArgs.Empty);
            }
        }
        #endregion Functions
    }
}
