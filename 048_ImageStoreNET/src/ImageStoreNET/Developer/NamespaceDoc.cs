namespace ImageStoreNET.Developer
{
    /// <summary>
    /// Controls, filters and data classes for using QuasaRo content in EPiServer templates.
    /// </summary>
    class NamespaceDoc
    {
    }
}
