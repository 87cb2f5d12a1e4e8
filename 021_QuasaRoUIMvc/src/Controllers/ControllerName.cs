using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// The route name of a controller class: its type name without the "Controller" suffix.
    /// </summary>
    public static class ControllerName<T> where T : IController
    {
        private const string Suffix = "Controller";

        public static string Value()
        {
            string name = typeof(T).Name;
            return name.EndsWith(Suffix) ? name.Substring(0, name.Length - Suffix.Length) : name;
        }
    }
}
