/*
 * Defines sex options with fixed values; Any, zero, is the default.
 */
namespace VelreVan.DataGeneration
{
    public enum Sex
    {
        Any = 0,
        Male = 1,
        Female = 2
    }
}
