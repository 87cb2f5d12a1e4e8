namespace QuasaRo.Core.Lantavan.Play
{
    /// <summary>
    /// Marks content that already lives in Lantavan Play, so storing it uploads nothing.
    /// </summary>
    public interface ILantavanPlayContent
    {
    }
}
