using Microsoft.Maui.Controls;

namespace QuabeFen
{
    public partial class ColorPickerView : global::Microsoft.Maui.Controls.ContentView
    {
        public enum LineType
        {
            /// <summary>
            /// Zero makes Unselected the default value of any unset LineType.
            /// </summary>
            Unselected = 0,
            Selected = 1,
        }
    }
}
