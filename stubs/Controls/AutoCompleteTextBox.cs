// Stand-in for the third-party auto-complete text box: a text box that offers the matching suggestions.
using System;
using System.Collections;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Aviad.WPF.Controls
{
    /// <summary>Shows the items of ItemsSource that start with the typed text; picking one raises ItemsSelected.</summary>
    public class AutoCompleteTextBox : TextBox
    {
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(AutoCompleteTextBox));

        private readonly ListBox m_List = new ListBox();
        private readonly Popup m_Popup;

        public AutoCompleteTextBox()
        {
            m_Popup = new Popup { Child = m_List, PlacementTarget = this, StaysOpen = false };
            TextChanged += (s, e) =>
            {
                m_List.ItemsSource = ItemsSource?.Cast<object>().Where(i => Text.Length > 0 && i.ToString().StartsWith(Text, StringComparison.OrdinalIgnoreCase)).ToList();
                m_Popup.IsOpen = IsKeyboardFocused && m_List.HasItems;
            };
            m_List.SelectionChanged += (s, e) =>
            {
                if (m_List.SelectedItems.Count > 0)
                    ItemsSelected?.Invoke(this, new ItemsSelectedEventArgs(m_List.SelectedItems));
            };
        }

        public event EventHandler<ItemsSelectedEventArgs> ItemsSelected;

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public void ClosePopup()
        {
            m_Popup.IsOpen = false;
        }
    }

    public class ItemsSelectedEventArgs : EventArgs
    {
        public ItemsSelectedEventArgs(IList selectedItems)
        {
            SelectedItems = selectedItems;
        }

        public IList SelectedItems { get; private set; }
    }
}
