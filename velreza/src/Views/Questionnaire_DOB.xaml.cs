using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using velreza.Controls;

namespace velreza.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Questionnaire_DOB : TopBarPageBase
    {
        public Questionnaire_DOB()
        {
            InitializeComponent();

            // Rules out birth dates in the future.
            datePicker.MaximumDate = DateTime.Today;

            datePicker.Focused += (sender, args) =>
            {
                // 1 Jan 1900 counts as unset; opening at 1980 spares scrolling up from 1900.
                if (datePicker.Date == new DateTime(1900, 1, 1))
                {
                    datePicker.Date = new DateTime(1980, 1, 1);
                }
            };
        }
    }
}
