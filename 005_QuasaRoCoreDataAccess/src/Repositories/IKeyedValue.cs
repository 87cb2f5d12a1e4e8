namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>Defines key as integer so that ordering is possible by sequential data.</summary>
    internal interface IKeyedValue
    {
        /// <summary>Gets or sets the key used for ordering.</summary>
        /// <value>Sequential number for key.</value>
        int Key { get; set; }
    }
}
