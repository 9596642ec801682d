// Stand-in for Mono.Android's Android.Widget: the native controls velreza's renderers use (headless: nothing is drawn).
using System;
using System.Collections;
using Android.Content;
using Android.Views;

namespace Android.Widget
{
    public enum AutoSizeTextType
    {
        None = 0,
        Uniform = 1
    }

    public enum SpinnerMode
    {
        Dialog = 0,
        Dropdown = 1
    }

    public class TextView : View
    {
        public TextView(Context context)
            : base(context)
        {
        }

        /// <summary>
        /// Ignored in this stub, as are the two setters below; Android's TextView applies each of
        /// them to its text.
        /// </summary>
        public void SetTextColor(Android.Graphics.Color color)
        {
        }

        public void SetSingleLine(bool singleLine)
        {
        }

        public void SetAutoSizeTextTypeWithDefaults(AutoSizeTextType autoSizeTextType)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context)
            : base(context)
        {
        }
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context)
            : base(context)
        {
        }

        /// <summary>Headless: no one picks a row, so the event is never raised.</summary>
        public event EventHandler<ItemSelectedEventArgs> ItemSelected
        {
            add { }
            remove { }
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                View = view;
                Position = position;
            }

            public View View { get; }

            public int Position { get; }
        }
    }

    public class ListView : AdapterView
    {
        public ListView(Context context)
            : base(context)
        {
        }

        public int DividerHeight { get; set; }
    }

    public class Spinner : AdapterView
    {
        public Spinner(Context context, SpinnerMode mode)
            : base(context)
        {
        }

        public ArrayAdapter Adapter { get; set; }

        /// <summary>
        /// Ignored in this stub; Android's Spinner moves its selection to that row.
        /// </summary>
        public void SetSelection(int position)
        {
        }
    }

    public class ArrayAdapter : Java.Lang.Object
    {
        public ArrayAdapter(Context context, int textViewResourceId, IList objects)
        {
        }
    }
}
