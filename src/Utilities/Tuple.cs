/*
 * Mutable value-type pair of integers with public fields.
 */
namespace Utilities
{
    public struct Tuple
    {
        public int First;
        public int Second;

        public Tuple(int f, int s)
        {
            First = f;
            Second = s;
        }
    }
}
