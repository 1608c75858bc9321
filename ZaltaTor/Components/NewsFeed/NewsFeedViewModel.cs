using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media.Imaging;
using ZaltaTor.Services;

namespace ZaltaTor.Components.NewsFeed
{
    /// <summary>
    /// The news shown in the feed: the loading items until NewsFeedService's fetch replaces them.
    /// The fetch calls back off the UI thread, so every change goes through the UI dispatcher.
    /// </summary>
    public class NewsFeedViewModel
    {
        public ObservableCollection<NewsModel> News { get; } = new(NewsFeedService.GetLoadingNews());

        public NewsFeedViewModel()
        {
            NewsFeedService.FetchNews(this, News);
        }

        public void AddNewsOnUIThread(string p_Date, string p_Description, Uri p_Image, string p_Link)
        {
            Application.Current.Dispatcher.Invoke(() => News.Add(NewNews(p_Date, p_Description, p_Image, p_Link)));
        }

        public void EditNewsOnUIThread(int p_Index, string p_Date, string p_Description, Uri p_Image, string p_Link)
        {
            Application.Current.Dispatcher.Invoke(() => News[p_Index] = NewNews(p_Date, p_Description, p_Image, p_Link));
        }

        public void RemoveNewsOnUIThread(int p_Index)
        {
            Application.Current.Dispatcher.Invoke(() => News.RemoveAt(p_Index));
        }

        private static NewsModel NewNews(string p_Date, string p_Description, Uri p_Image, string p_Link)
        {
            return new NewsModel
            {
                Date = p_Date,
                Description = p_Description,
                ImageSource = new BitmapImage(p_Image),
                Link = p_Link
            };
        }
    }
}
