/*
 * Fixture library in which Widget depends on Helper through Make, Unused has no links, and Plain
 * and Bag sit outside any namespace.
 */
namespace LibNs
{
    public delegate void Handler(Widget widget);

    public class Widget
    {
        public Helper Make()
        {
            return new Helper();
        }
    }

    public class Helper
    {
    }

    public class Outer
    {
        public class Inner
        {
        }
    }

    public class Box<T>
    {
        public T Value;
    }

    public class Unused
    {
    }
}

public class Plain
{
}

public class Bag<T>
{
}
