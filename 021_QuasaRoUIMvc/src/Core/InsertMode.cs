/*
 * Says whether an item is inserted directly or first shown in an editor.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;

namespace QuasaRo.UI.Mvc.Core
{
    public enum InsertMode
    {
        DirectInsert,
        ShowEditor
    }
}
