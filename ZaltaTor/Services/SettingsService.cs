/*
 * Holds the launcher's configuration entries and shows a modal notice whenever one of them
 * changes. The constructor fills three fixed entries. Each entry is wired so that setting its
 * Name, Type, Default or Value calls OnConfigEntriesChanged, and replacing the whole ConfigEntries
 * array calls it too.
 */
using System;
using System.Windows;

using ZaltaTor.Main;
using ZaltaTor.Components.SettingsWindow;

namespace ZaltaTor.Services
{
    public class SettingsService
    {
        /// <summary>
        /// Passed to each notice as the first argument of MessageWindow.
        /// </summary>
        public SettingsWindow? SettingsWindow;

        private ConfigEntry[] m_ConfigEntries = Array.Empty<ConfigEntry>();
        public ConfigEntry[] ConfigEntries
        {
            get => m_ConfigEntries;

            set
            {
                m_ConfigEntries = value;
                // ShowDialog blocks, so the setter returns only after the notice is closed.
                OnConfigEntriesChanged();
            }
        }

        /// <summary>
        /// Type names the control kind, CheckBox or ComboBox here; Values lists the choices for a
        /// ComboBox and is null otherwise.
        /// </summary>
        public class ConfigEntry
        {
            public Action? OnEntryChanged;

            private string m_Name;
            private string m_Type;
            private object m_Default;
            private object m_Value;
            private string[] m_Values;

            public ConfigEntry(Action? p_OnEntryChanged, string p_Name, string p_Type, object p_Default, object p_Value, string[] p_Values)
            {
                OnEntryChanged = p_OnEntryChanged;

                m_Name      = p_Name;
                m_Type      = p_Type;
                m_Default   = p_Default;
                m_Value     = p_Value;
                m_Values    = p_Values;
            }

            public string Name
            {
                get => m_Name;
                set
                {
                    m_Name  =  value;
                    OnEntryChanged?.Invoke();
                }
            }

            public string Type
            {
                get => m_Type;
                set
                {
                    m_Type = value;
                    OnEntryChanged?.Invoke();
                }
            }

            public object Default
            {
                get => m_Default;
                set
                {
                    m_Default  = value;
                    OnEntryChanged?.Invoke();
                }
            }

            public object Value
            {
                get => m_Value;
                set
                {
                    m_Value = value;
                    OnEntryChanged?.Invoke();
                }
            }

            public string[] Values
            {
                get => m_Values;
                // Unlike the other setters, replacing Values raises no notification.
                set
                {
                    m_Values = value;
                }
            }
        }

        public SettingsService()
        {
            LoadConfig();
        }

        private void OnConfigEntriesChanged()
        {
            (new MessageWindow(SettingsWindow, "Config entries changed.", "Notify!", true, true)).ShowDialog();
        }

        private void LoadConfig()
        {
            // Writes the field rather than the property, so building the defaults shows no notice.
            m_ConfigEntries = new[]
            {
                new ConfigEntry(OnConfigEntriesChanged, "FullScreen Mode", "CheckBox", true, true, null),
                new ConfigEntry(OnConfigEntriesChanged, "VSync", "CheckBox", true, true, null),
                new ConfigEntry(OnConfigEntriesChanged, "Resolution", "ComboBox", "1920x1080", "1920x1080", new[] { "1920x1080", "1280x720", "1024x768", "800x600", "640x480" })
            };
        }
    }
}
