namespace CyleNia.ZenbeLio
{
    /// <summary>
    /// Just make a histogram with a couple of strings we provide.
    /// I'm afraid this doesn't have any type safety.  So use it wisely.
    /// </summary>
    public class HistogramRequestFixed : HistogramRequest
    {
        /// <summary>
        /// A custom protocol with lots of data that defines a histogram request
        /// with subtle but important details.
        /// </summary>
        private readonly string _configString;
        /// <summary>
        /// A simple one part code that tells CyleNia what the user wants to
        /// know about.
        /// </summary>
        private readonly string _filterString;

        /// <summary>
        /// Returned exactly as given, with no validation.
        /// </summary>
        protected override string GetConfigString()
        {
            return _configString;
        }

        protected override string GetFilterString()
        {
            return _filterString;
        }

        /// <summary>
        /// The filter string must match the CODE the server echoes for this config, or Result comes
        /// back empty.
        /// </summary>
        public HistogramRequestFixed(string configString, string filterString, SendManager sendManager)
            : base(sendManager)
        {
            _configString = configString;
            _filterString = filterString;
        }
    }
}
