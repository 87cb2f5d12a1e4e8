namespace Lantavan.Plus.Processor.QuasaRo.Reader.Common;

/// <summary>
/// One change of a QuasaRo object, sent to the processor (POST api/quasaro/change). Id is left
/// out (0) for IndexAll; DebugOnly asks the service to log the change without acting on it.
/// </summary>
public class QuasaRoChangeRequest
{
    public ChangeType ChangeType { get; set; }
    public QuasaRoType ObjectType { get; set; }
    public int Id { get; set; }
    public bool DebugOnly { get; set; }
}
