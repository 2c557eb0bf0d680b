/*
 * A plain holder pairing a name with an untyped value.
 */
namespace Valrolor.UI
{
    public class OpcItem
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public void AddControl(object control) { }
    }
}
