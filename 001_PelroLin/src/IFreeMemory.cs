/*
 * Declares a platform query that returns a free memory amount as a long.
 */
namespace PelroLin
{
    public interface IFreeMemory
    {
        long GetFreeMemory();
    }
}
