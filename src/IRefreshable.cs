namespace SecManager.App
{
    /// <summary>
    /// SiemView implements this to re-read forwarding and heartbeat status.
    /// </summary>
    public interface IRefreshable
    {
        void Refresh();
    }
}
