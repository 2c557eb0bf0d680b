namespace Keyence.VSSdk.Comm.Connection.Data
{
    /// <summary>
    /// Body of an event pushed by the device.
    /// </summary>
    internal class EventData
    {
        public EventData(string body)
        {
            Body = body;
        }

        public string Body { get; }
    }
}
