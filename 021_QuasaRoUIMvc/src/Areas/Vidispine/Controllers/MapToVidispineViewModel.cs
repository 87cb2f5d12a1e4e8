/*
 * Enums that say whether an item is mapped and how widely it is used, including use per context.
 */
namespace QuasaRo.UI.Mvc.Areas.Vidispine.Controllers
{
    public enum MapStatus
    {
        NotFound,
        Mapped,
        NotMapped
    }

    public enum UsedStatus
    {
        NotUsed,
        PartiallyUsed,
        Used,
        UsedInCurrentContext,
        UsedInOtherContext
    }
}
