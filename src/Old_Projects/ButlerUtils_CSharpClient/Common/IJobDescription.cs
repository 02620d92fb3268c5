/*
 * Named job definition that carries its workflow data as a string.
 */
namespace PriroRia.Data
{
    public interface IJobDescription
    {
        string Name { get; }

        string WorkflowData { get; }
    }
}
