namespace zalvimex.eid.reader.Services.Interfaces
{
    /// <summary>
    /// The private-mode choice is passed with each call rather than stored.
    /// </summary>
    public interface IBrowserService
    {
        /// <summary>
        /// Opens browser for the specific URL. Depending on privateMode flag, browser navigates normal or otherwise in private mode
        /// </summary>
        void OpenBrowser(string url, bool privateMode);
    }
}
