// Stand-in for the program the updater installs and starts (Brand.ExeName): it only prints that
// it started and the folder it runs from, then exits.
namespace QUABETIX
{
    public static class Q7Macro
    {
        public static void Main()
        {
            System.Console.WriteLine("Q7MACRO stand-in started in "
                                     + System.AppDomain.CurrentDomain.BaseDirectory);
        }
    }
}
