/*
 * Paging state of a model: the current page, the page size and whether more pages follow.
 */
namespace QuasaRo.UI.Mvc.Models
{
    public interface IPagerModel
    {
        int Page { get; set; }
        int PageSize { get; set; }
        bool HasMorePages { get; set; }
    }
}
