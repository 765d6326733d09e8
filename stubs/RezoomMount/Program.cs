// Stand-in, not part of the product: the mount helper program (RezoomMount.exe) belongs to another
// part of the product. This one does nothing but wait until it is killed.
using System.Threading;

static class Program
{
    static void Main()
    {
        Thread.Sleep(Timeout.Infinite);
    }
}
