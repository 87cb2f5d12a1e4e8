/*
 * Contract for a job with a boolean Prepare step and a Start step.
 */
namespace ExcelMediaImporter.Jobs
{
    public interface IJob
    {
        void Start();
        bool Prepare();
    }
}
