namespace Lantavan.Plus.Play.Common.Data
{
    /// <summary>
    /// The bearer token the Play service hands out for the client's id and secret (POST api/token).
    /// </summary>
    public class PlayAccessToken
    {
        public string AccessToken { get; set; }
        public string TokenType { get; set; }
    }
}
