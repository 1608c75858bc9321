/*
 * Carries one control request: Type picks the kind of control, Name labels it, BindingPath names
 * the bound property and AdditionalProperties supplies combo box options.
 */
using System;
using System.Windows;

namespace ZaltaTor.Helpers
{
    public class UiElementEventArgs : EventArgs
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string BindingPath { get; set; }
        public string[] AdditionalProperties { get; set; }

        public UiElementEventArgs(string p_Name, string p_Type, string p_BindingPath, string[] p_AdditionalProperties)
        {
            Name = p_Name;
            Type = p_Type;
            BindingPath = p_BindingPath;
            AdditionalProperties = p_AdditionalProperties;
        }
    }
}
