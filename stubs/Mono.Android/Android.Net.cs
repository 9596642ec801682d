// Stand-in for Mono.Android's Android.Net.Uri: a content address.
namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string value;

        Uri(string value)
        {
            this.value = value;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => value;
    }
}
