/*
 * Common members for command records: a command tag and an operation id.
 */
namespace MilaTix.Mioty.Structs
{
    public interface IMPCommand
    {
        string Command { get; }
        long OperationId { get; }
    }
}
