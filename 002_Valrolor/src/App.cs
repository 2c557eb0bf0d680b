/*
 * Declares an internal class App that has no members and no behavior.
 */
namespace Valrolor
{
    internal class App
    {
    }
}
