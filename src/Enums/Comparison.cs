/*
 * Three comparison modes, with underlying values 0, 1 and 2 in declaration order.
 */
namespace Z.Core.Enums
{
    public enum Comparison
    {
        Start,
        Contains,
        Full
    }
}
