using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("QuasaRo.Tests")]
