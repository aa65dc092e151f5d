/*
 * Entry point with an empty body, so running it does nothing.
 */
namespace Install
{
    class Program
    {
		static void Main(string[] args)
        {
        }
    }
}
