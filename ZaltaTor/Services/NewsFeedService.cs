/*
 * Loads news articles as a JSON array and reconciles the view's news list with it, and also builds
 * placeholder items for display before loading. FetchNews issues an asynchronous GET. Its callback
 * deserializes the body into ApiNewsStruct values and walks the slots in order, editing existing
 * items, adding new ones or removing extras through the view model's UI-thread methods. Each
 * item's date passes through CutTimeFromDate, its title is shortened at a word boundary by
 * TruncateWithWords, and its link is the article URL plus the id.
 */
using ZaltaTor.Components.NewsFeed;
using IxvaZo.Network;
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;

namespace ZaltaTor.Services
{
    public static class NewsFeedService
    {
        public const string NEWS_ENDPOINT           = "https://game-portal.example/api/news.php";
        public const string NEWS_ARTICLE_URL        = "https://game-portal.example/article.php?id=";
        public static void FetchNews(NewsFeedViewModel p_ViewModel, ObservableCollection<NewsModel> p_News)
        {
            WebClientCore.GlobalClient.GetAsync(NEWS_ENDPOINT, CancellationToken.None, p_Response =>
            {
                if (!p_Response.IsSuccessStatusCode)
                    return;

                ApiNewsStruct[]? l_NewsBackend = null;

                try {
                    l_NewsBackend = JsonConvert.DeserializeObject<ApiNewsStruct[]>(p_Response.BodyString);
                }
                catch (Exception) {
                    // ignored
                }

                // A failed parse and a JSON null both leave this null and end the callback with
                // the list unchanged.
                if (l_NewsBackend == null)
                    return;

                // The loop runs for the longer of the two lists; p_News.Count is read again on
                // each pass.
                var l_Count     = Math.Max(p_News.Count, l_NewsBackend.Length);
                var l_BackEndIdx = -1;

                // i counts down the slots left while l_BackEndIdx counts up from 0: the item at
                // l_BackEndIdx is edited or added, and past the response's end the extra item at
                // its length is removed, so the list keeps the response's order.
                for (var i = l_Count - 1; i >= 0; --i)
                {
                    l_BackEndIdx++;

                    if (l_NewsBackend.Length <= l_BackEndIdx) {
                        // Each surplus pass targets the same index, the response length: with five
                        // shown items and three in the response, passes four and five both pass
                        // index 3.
                        p_ViewModel.RemoveNewsOnUIThread(l_NewsBackend.Length);
                        continue;
                    }

                    if (p_News.Count <= l_BackEndIdx) {
                        p_ViewModel.AddNewsOnUIThread(CutTimeFromDate(l_NewsBackend[l_BackEndIdx].date),
                            TruncateWithWords(l_NewsBackend[l_BackEndIdx].title, 30),
                            new Uri(l_NewsBackend[l_BackEndIdx].image),
                            NEWS_ARTICLE_URL + l_NewsBackend[l_BackEndIdx].id);
                    }
                    else {
                        // Existing slots are edited in place rather than replaced.
                        p_ViewModel.EditNewsOnUIThread(l_BackEndIdx, CutTimeFromDate(l_NewsBackend[l_BackEndIdx].date),
                            TruncateWithWords(l_NewsBackend[l_BackEndIdx].title, 30),
                            new Uri(l_NewsBackend[l_BackEndIdx].image),
                            NEWS_ARTICLE_URL + l_NewsBackend[l_BackEndIdx].id);
                    }
                }
            }, false);
        }

        /// <summary>
        /// Three identical placeholders, each with its own BitmapImage of the bundled loading
        /// picture.
        /// </summary>
        public static NewsModel[] GetLoadingNews()
        {
            return new[] {
                new NewsModel
                {
                    Date        = "...",
                    Description = "...",
                    ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Loading/LoadingNews.png"))
                },
                new NewsModel
                {
                    Date        = "...",
                    Description = "...",
                    ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Loading/LoadingNews.png"))
                },
                new NewsModel
                {
                    Date        = "...",
                    Description = "...",
                    ImageSource = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Loading/LoadingNews.png"))
                }
            };
        }
        /// <summary>
        /// A string with ':' at positions 2 and 5, a leading hh:mm:ss time plus a separator, loses
        /// its first nine characters; anything shorter than ten characters or shaped otherwise is
        /// returned as is.
        /// </summary>
        private static string CutTimeFromDate(string p_Date)
        {
            if (p_Date.Length < 10)
                return p_Date;

            if (p_Date[2] == ':' && p_Date[5] == ':')
                return p_Date[9..];

            return p_Date;
        }

        /// <summary>
        /// Mirrors one element of the news response; Json.NET fills these public fields by name.
        /// </summary>
        public struct ApiNewsStruct
        {
            public int      id;
            public string?  title;
            public string?  image;
            public string?  author;
            public string?  summary;
            public string?  date;
        }

        /// <summary>
        /// Cuts at the last space inside the first p_Length characters and appends " ...", so "The
        /// quick brown fox jumps over the lazy dog" with a length of 30 becomes "The quick brown
        /// fox jumps ...". When no space follows the first character, the whole string is returned
        /// untruncated.
        /// </summary>
        public static string TruncateWithWords(this string p_Value, int p_Length)
        {
            if (string.IsNullOrEmpty(p_Value))
                return string.Empty;

            var l_Result = p_Value;

            if (p_Value.Length <= p_Length)
                return l_Result;

            var l_Temp = p_Value.Substring(0, p_Length);
            if (l_Temp.LastIndexOf(' ') > 0)
            {
                l_Result = l_Temp.Substring(0, l_Temp.LastIndexOf(' ')) + " ...";
            }

            return l_Result;
        }
    }
}
