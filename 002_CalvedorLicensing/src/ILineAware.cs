/*
 * Declares a single read-only integer property, Line, for implementers.
 */
namespace Calvedor.Licensing
{
    public interface ILineAware
    {
        int Line { get; }
    }
}
