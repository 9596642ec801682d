/*
 * Shows one headunit picture from a fixed set. Setting CurrentImage fires a static change
 * callback, which maps the enum value to a resource id string and assigns it to the XAML element
 * named image. The property defaults to none, and none has no mapping, so choosing it gives that
 * element a null id.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.IO;

namespace velreza.Controls
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LBHeadunit : KeepAspectFrame
    {
        /// <summary>
        /// Every value except none has its own case in the switch below; a value added here without
        /// a case leaves the id null.
        /// </summary>
        public enum DeviceImage
        {
            none = -1,
            ConnectPad0,
            ConnectPad1,
            ConnectPad2,
            ConnectPad3,
            ConnectPad4,
            ConnectPad5,
            Blank,
            BinaryPrompt,
            Calibrate,
        }

        /// <summary>
        /// The binding is one-way and has a static change callback. The callback, not the property
        /// setter, is what swaps the displayed resource.
        /// </summary>
        public static BindableProperty CurrentImageProperty =
            BindableProperty.Create("CurrentImage", typeof(DeviceImage), typeof(LBHeadunit), DeviceImage.none, BindingMode.OneWay, null, CurrentImagePropertyChanged);

        public LBHeadunit()
        {
            InitializeComponent();

        }

        public DeviceImage CurrentImage {
            get { return (DeviceImage)GetValue(CurrentImageProperty); }
            set
            {
                SetValue(CurrentImageProperty, value);
            }
        }

        private static void CurrentImagePropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Because the callback is static, the instance comes from the bindable argument; the
            // cast relies on the property being registered on LBHeadunit.
            LBHeadunit cls = (LBHeadunit)bindable;
            // A null new value, or one equal to the old value, leaves the current picture in
            // place.
            if (newValue == null || newValue == oldValue)
            {
                return;
            }
            // This starts null, so any value without a case, such as none, clears the id.
            string imgLocation = null;
            var image = (DeviceImage)newValue;
            switch (image)
            {
                case DeviceImage.Blank:
                    imgLocation = "velreza.Images.DeviceConnect.HeadunitSVG.svg";
                    break;
                case DeviceImage.ConnectPad0:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunit0SVG.svg";
                    break;
                case DeviceImage.ConnectPad1:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunit1SVG.svg";
                    break;
                case DeviceImage.ConnectPad2:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunit2SVG.svg";
                    break;
                case DeviceImage.ConnectPad3:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunit3SVG.svg";
                    break;
                case DeviceImage.ConnectPad4:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunit4SVG.svg";
                    break;
                case DeviceImage.ConnectPad5:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunit5SVG.svg";
                    break;
                case DeviceImage.BinaryPrompt:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunitPrompt.svg";
                    break;
                case DeviceImage.Calibrate:
                    imgLocation = "velreza.Images.DeviceConnect.LBHeadunitCalibrate.svg";
                    break;

            }
            cls.image.ResourceId = imgLocation;

        }

    }
}
