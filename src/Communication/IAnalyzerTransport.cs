namespace Selvaren.Communication
{
    /// <summary>
    /// Канал связи с анализатором.
    /// </summary>
    public interface IAnalyzerTransport
    {
        bool IsOpen { get; }
        void SendData(byte[] data);
    }
}
