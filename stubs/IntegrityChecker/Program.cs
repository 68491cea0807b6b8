// Stand-in for the checker program that IntegrityListenerService.Initialize starts hidden. Its real
// checks can't be had here, so it enables none: like the checker with no check enabled, it creates
// neither the integrity mutex nor the failure events, and ends.
namespace IntegrityChecker
{
    static class Program
    {
        static void Main()
        {
        }
    }
}
