/*
 * Search suggestion result that carries only its suggested text.
 */
namespace QuasaRo.Core.Common.Search
{
    public interface ISuggestionItem
    {
        string SearchText { get; set; }
    }
}
