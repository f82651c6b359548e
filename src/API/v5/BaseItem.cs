namespace SkyDriveShow.API.v5
{
    /// <summary>
    /// An item of the user's drive as the REST API returns it.
    /// </summary>
    public class BaseItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
    }

    public class Album : BaseItem
    {
    }
}
