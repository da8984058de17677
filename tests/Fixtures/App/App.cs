/*
 * Fixture application whose Consumer fields reach library types by plain, nested, generic and
 * delegate use, plus local and global-namespace types.
 */
namespace AppNs
{
    public class Consumer
    {
        public LibNs.Widget Widget;
        public LibNs.Outer.Inner Inner;
        public LibNs.Box<LibNs.Helper> Box;
        public LibNs.Handler Handler;
        public Local Local;
        public Bag<Plain> Bag;

        public T Pass<T>(T value)
        {
            return value;
        }
    }

    public class Local
    {
    }
}
