/*
 * Holds an error's numeric code plus a short and a detailed message.
 */
namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

public class ApiError
{
    public int Code { get; set; }
    public string? Message { get; set; }
    public string? DetailedMessage { get; set; }
}
