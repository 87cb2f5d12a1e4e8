using System;
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    /// <summary>
    /// When leadtools meta data or file type not supported
    /// </summary>
    public class MissingParserException : QuasaRoCoreException
    {
        ///<summary>
        ///Initializes a new instance of the <see cref="MissingParserException" /> class.
        ///</summary>
        public MissingParserException(String message)
            : base(message)
        {
        }
    }
}
