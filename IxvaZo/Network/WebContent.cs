namespace IxvaZo.Network
{
    /// <summary>
    /// A request body. DoRequest takes one, but no request of the program sends a body yet.
    /// </summary>
    public class WebContent
    {
    }
}
