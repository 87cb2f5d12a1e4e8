namespace Lantavan.Plus.Play.Common
{
    /// <summary>
    /// Error body the Play service sends: a numeric code, a short and an optional detailed message.
    /// </summary>
    public class ApiError
    {
        public int Code { get; set; }
        public string Message { get; set; }
        public string DetailedMessage { get; set; }
    }
}
