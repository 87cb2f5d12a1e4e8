/*
 * A name and content pair, both given to the constructor and settable later.
 */
namespace QuasaRo.UI.Mvc.Models;

public class Meta
{
    public string Name { get; set; }
    public string Content { get; set; }

    public Meta(string name, string content)
    {
        Name = name;
        Content = content;
    }
}
