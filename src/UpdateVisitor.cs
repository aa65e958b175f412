/*
 * Declares an empty internal class with no members or behaviour.
 */
namespace MonitorPC
{
    internal class UpdateVisitor
    {
    }
}
