/*
 * Read-only snapshot of a butler's identity, address, version and last contact.
 */
namespace PriroRia.Data
{
    public interface IButlerStatus
    {
        string Installation { get; }

        string TerminalType { get; }

        string ComputerName { get; }

        string IP4Address { get; }

        string Version { get; }

        string LastContact { get; }
    }
}
