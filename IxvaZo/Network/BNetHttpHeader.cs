/*
 * Declares a header class with a public Name field and a nested EType enum whose values are Simple
 * and Multiple.
 */
namespace IxvaZo.Network
{
    public class BNetHttpHeader
    {
        public enum EType
        {
            Simple,
            Multiple,
        }

        public string Name;
    }
}
