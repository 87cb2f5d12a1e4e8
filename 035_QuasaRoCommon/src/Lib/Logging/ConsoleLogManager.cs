/*
 * Hands out a new ConsoleLogger for each name; the private constructor makes Default the only
 * instance.
 */
namespace QuasaRo.Common.Lib.Logging
{
    public class ConsoleLogManager : ILogManager
    {
        public static ConsoleLogManager Default = new ConsoleLogManager();

        private ConsoleLogManager()
        {
        }

        public ILogger GetLogger(string name)
        {
            return new ConsoleLogger(name);
        }
    }
}
