// Stand-in for Mono.Android's Android.Manifest and Android.Resource: permission names and built-in layout ids.
namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
        }
    }

    public static class Resource
    {
        public static class Layout
        {
            public const int SimpleListItem1 = 17367043;
            public const int SimpleSpinnerDropDownItem = 17367049;
        }
    }
}
