namespace QuasaRo.Web.Security
{
    public class LocalRole : ILocalRole
    {
        public LocalRole(string id, string name)
        {
            Id = id;
            Name = name;
        }

        public string Id { get; set; }
        public string Name { get; set; }
    }
}
