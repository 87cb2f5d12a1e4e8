/*
 * Ways to compare strings: equality, prefix, suffix or substring match.
 */
namespace QuasaRo.Web.Security.Identity
{
    public enum StringEvaluator
    {
        Equals,
        StartsWith,
        EndsWith,
        Contains,
    }
}
