/*
 * Settings from the QuasaRoReaderClient section: base URL, token credentials, certificate check
 * override and a timeout in milliseconds.
 */
namespace Lantavan.Plus.Processor.QuasaRo.Reader.Client;

public class QuasaRoReaderClientOptions
{
   public const string SectionName = "QuasaRoReaderClient";

   public string ClientId { get; set; } = null!;

   public string ClientSecret { get; set; } = null!;

   public string ServiceUrl { get; set; } = null!;

   public bool IgnoreSslErrors { get; set; }

   public int? Timeout { get; set; }
}
