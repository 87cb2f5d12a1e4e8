/*
 * Declares a key-based store for reading and writing objects by name.
 */
namespace QuasaRo.UI.Mvc.Lib.Web {
	public interface ISessionStorage {
		object Get(string key);
		void Put(string key, object value);
	}
}
