namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

/// <summary>
/// The bearer token the service hands out for the client's id and secret (POST api/token).
/// </summary>
public class ClientAccessToken
{
    public string AccessToken { get; set; } = null!;
    public string TokenType { get; set; } = null!;
}
