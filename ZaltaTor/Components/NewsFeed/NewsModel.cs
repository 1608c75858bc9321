using System.Windows.Media;

namespace ZaltaTor.Components.NewsFeed
{
    /// <summary>
    /// One item of the news feed.
    /// </summary>
    public class NewsModel
    {
        public string Date { get; set; }
        public string Description { get; set; }
        public ImageSource ImageSource { get; set; }
        /// <summary>
        /// The article's page, opened on a click; null for the loading items.
        /// </summary>
        public string Link { get; set; }
    }
}
