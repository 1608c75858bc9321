/*
 * Exposes the game card and news feed view models to the main window, together with a title built
 * from the application version.
 */
using System;
using System.Reflection;
using ZaltaTor.Components.GameCard;
using ZaltaTor.Components.NewsFeed;

namespace ZaltaTor.Main
{
    public class MainWindowViewModel
    {
        private readonly GameCardViewModel m_GameCardViewModel;
        private readonly NewsFeedViewModel m_NewsFeedViewModel;

        public string Title => "ZaltaTor " + Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString();

        public MainWindowViewModel(GameCardViewModel p_GameCardViewModel, NewsFeedViewModel p_NewsFeedViewModel)
        {
            this.m_GameCardViewModel = p_GameCardViewModel;
            this.m_NewsFeedViewModel = p_NewsFeedViewModel;
        }

        [Obsolete("Only for design data context.")]
        public MainWindowViewModel()
        {
            // Design-time only: creates its own child view models instead of receiving them.
            this.m_GameCardViewModel = new GameCardViewModel();
            this.m_NewsFeedViewModel = new NewsFeedViewModel();
        }

        public GameCardViewModel GameCardViewModel => this.m_GameCardViewModel;
        public NewsFeedViewModel NewsFeedViewModel => this.m_NewsFeedViewModel;
    }
}
