/*
 * XAML markup extension that turns its Source resource name into an image file name through
 * LBImage.Get; a null Source yields null.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using velreza.Utils;

namespace velreza.MarkupExtensions
{
    [ContentProperty("Source")]
    public class ImageResourceExtension : IMarkupExtension
    {
        public string Source { get; set; }


        public object ProvideValue(IServiceProvider serviceProvider)
        {
            if (Source == null)
            {
                return null;
            }

            return LBImage.Get(Source);
        }
    }
}
