/*
 * Five named pack actions, numbered from zero in declaration order.
 */
namespace ObriNia.Pack
{
    internal enum PackAction
    {
        Return,
        Call,
        Stop,
        Bags,
        Mount,
    }
}
