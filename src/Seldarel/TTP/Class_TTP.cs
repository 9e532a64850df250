namespace Seldarel.TTP
{
    /// <summary>
    /// A TTP device; fillTTUMap creates one and calls nothing on it yet.
    /// </summary>
    public class Class_TTP
    {
    }
}
