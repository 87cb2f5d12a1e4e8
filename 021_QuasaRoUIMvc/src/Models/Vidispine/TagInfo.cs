/*
 * One shape tag list entry, whose Name holds the raw URI returned for the tag.
 */
namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class TagInfo
    {
        public string Name;
    }
}
