namespace QuasaRo.Core.AzureMediaServices
{
    /// <summary>
    /// Names a job on the media service: jobs are addressed by their transform and their own name.
    /// </summary>
    public class JobInfo
    {
        public string Name { get; set; }

        public string Transform { get; set; }

        public override string ToString()
        {
            return Transform + "/" + Name;
        }
    }
}
