// Stand-in for Mono.Android's Android.Net.Uri: a content address, or a link with its query.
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

        /// <summary>The decoded value of the first query parameter named <paramref name="key"/>, or null.</summary>
        public string GetQueryParameter(string key)
        {
            var parts = value.Split('#')[0].Split(new[] { '?' }, 2);
            foreach (var pair in parts.Length > 1 ? parts[1].Split('&') : new string[0])
            {
                var field = pair.Split(new[] { '=' }, 2);
                if (System.Uri.UnescapeDataString(field[0]) == key)
                    return field.Length > 1 ? System.Uri.UnescapeDataString(field[1].Replace('+', ' ')) : "";
            }
            return null;
        }

        public override string ToString() => value;
    }
}
