/*
 * Declares an empty internal class with no members or conversion behavior.
 */
namespace Valrolor.Converters;

internal class HeightConverter
{
}
