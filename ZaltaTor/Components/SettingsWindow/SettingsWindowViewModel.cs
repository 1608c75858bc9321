/*
 * Turns each entry in the settings service's ConfigEntries into a request for a bound control,
 * raised through an event that the settings window handles.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

using ZaltaTor.Helpers;
using ZaltaTor.Services;

namespace ZaltaTor.Components.SettingsWindow
{
    public class SettingsWindowViewModel
    {
        public event EventHandler<UiElementEventArgs> e_AddUiElementRequested;

        public SettingsService SettingsService { get; set; }

        public SettingsWindowViewModel(SettingsService p_SettingsService)
        {
            SettingsService = p_SettingsService;
        }

        [Obsolete("Only for design data context.")]
        public SettingsWindowViewModel()
        {
            // Design-time only: creates its own service instead of receiving one.
            SettingsService = new();
        }

        public void OnLoaded(SettingsWindow p_SettingsWindow)
        {
            // Hands the service the window before any control is requested.
            SettingsService.SettingsWindow = p_SettingsWindow;

            for (var _i = 0; _i < SettingsService.ConfigEntries.Length; _i++)
            {
                var _entry = SettingsService.ConfigEntries[_i];
                // The path is relative to this view model; for index 2 it reads
                // "SettingsService.ConfigEntries[2].Value".
                var _bindingPath = $"{nameof(SettingsService)}.{nameof(SettingsService.ConfigEntries)}[{_i}].{nameof(SettingsService.ConfigEntry.Value)}";

                OnAddUiElementRequested(new(_entry.Name, _entry.Type, _bindingPath, SettingsService.ConfigEntries[_i].Values));
            }
        }

        private void OnAddUiElementRequested(UiElementEventArgs p_E)
        {
            // With no subscriber, the request is dropped.
            this.e_AddUiElementRequested?.Invoke(this, p_E);
        }
    }
}
