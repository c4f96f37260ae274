namespace Zalvazo.Internet {
    /// <summary>
    /// Called back with the information found for a requested url.
    /// </summary>
    /// <param name="info">The url's information</param>
    public delegate void UrlInfoRequestDelegate(Url info);

    /// <summary>
    /// One request on the RequestWorker queue: the url asked for, who to report to and what was found.
    /// </summary>
    internal struct UrlInfoRequest {
        public UrlInfoRequestDelegate   ReportInfoTo;   // Delegate to report back to
        public string                   Url;            // Url to obtain information for
        public Url                      Info;           // Information found for the url
    }
}
