/*
 * Declares an empty internal class with no members, placed in the filters namespace.
 */
namespace ImageStoreNET.Developer.Filters {
    class NamespaceDoc {

    }
}
