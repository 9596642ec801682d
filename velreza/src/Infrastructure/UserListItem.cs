namespace velreza.Infrastructure
{
    /// <summary>
    /// Its field names are lower case and match the keys of the user list data.
    /// </summary>
    public class UserListItem
    {
        public string displayName;
        public string imageUrl;
        public string uuid;
        public bool isFollowing;
    }
}
