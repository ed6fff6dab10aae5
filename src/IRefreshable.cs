namespace SecManager.App
{
    /// <summary>
    /// MainWindow calls Refresh each time it shows a page that implements this.
    /// </summary>
    public interface IRefreshable
    {
        void Refresh();
    }
}
