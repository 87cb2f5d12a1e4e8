/*
 * Declares a settable service URL and port, both held as strings.
 */
namespace QuasaRo.Installation.Common.Interface
{
    public interface ICoreRef
    {

        string ServiceUrl { get; set; }
        string Port { get; set; }

    }
}
