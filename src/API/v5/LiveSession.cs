/*
 * Holds the access token that LiveClient.CombineUri adds to each API address.
 */
namespace SkyDriveShow.API.v5
{
    public class LiveSession
    {
        public string AccessToken { get; set; }
    }
}
