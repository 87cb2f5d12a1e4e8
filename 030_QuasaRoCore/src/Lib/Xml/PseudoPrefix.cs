namespace QuasaRo.Core.Lib.Xml
{
    public enum PseudoPrefix
    {
        /// <summary>
        /// Implicit values: quasaro is 0 and quasaroCore is 1.
        /// </summary>
        quasaro,
        quasaroCore,
        /// <summary>
        /// Standard prefixes start at 100, which keeps them apart from the two above.
        /// </summary>
        rdf = 100,
        xmp = 101,
        stEvt = 102,
        x = 103
    }
}
