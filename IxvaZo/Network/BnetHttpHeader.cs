namespace IxvaZo.Network
{
    public class BnetHttpHeader
    {
        public enum EType
        {
            Simple,
            Multiple,
        }

        public string Name;
    }
}
