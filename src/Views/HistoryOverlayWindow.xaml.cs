/*
 * Code-behind for a window that lists history entries and forwards every user action to a
 * HistoryViewModel commands. Keyboard input on the root grid moves the selection, closes the
 * window or pastes the selected entry. Per-row buttons identify their entry through the sender Tag
 * rather than the current selection. Pasting by keyboard or double-tap acts on
 * ViewModel.SelectedItem instead.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;
using WelriDor.Services;
using WelriDor.ViewModels;

namespace WelriDor.Views
{
    public sealed partial class HistoryOverlayWindow : Window
    {
        public HistoryOverlayWindow(HistoryViewModel viewModel)
        {
            // The get-only property can only be set in the constructor, and it is set before
            // InitializeComponent so the markup loaded there already finds it.
            ViewModel = viewModel;
            InitializeComponent();

            Title = "WelriDor";
            AppIcon.Apply(AppWindow);
            WindowTheme.Track(this);
        }

        public HistoryViewModel ViewModel { get; }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.CloseCommand.Execute(null);
        }

        /// <summary>
        /// Keys not listed are left unhandled so they keep their normal routing; handled keys stop
        /// here.
        /// </summary>
        private void RootGrid_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            switch (e.Key)
            {
                case VirtualKey.Escape:
                    ViewModel.CloseCommand.Execute(null);
                    e.Handled = true;
                    break;
                case VirtualKey.Up:
                    ViewModel.MoveSelection(-1);
                    // Scrolling after each move keeps the new selection visible, for example when
                    // Down passes the last visible row.
                    ScrollSelectionIntoView();
                    e.Handled = true;
                    break;
                case VirtualKey.Down:
                    ViewModel.MoveSelection(1);
                    ScrollSelectionIntoView();
                    e.Handled = true;
                    break;
                case VirtualKey.Enter:
                    if (ViewModel.SelectedItem is not null)
                    {
                        ViewModel.PasteCommand.Execute(ViewModel.SelectedItem);
                    }
                    // Enter counts as handled even when nothing is selected.
                    e.Handled = true;
                    break;
            }
        }

        private void ScrollSelectionIntoView()
        {
            if (ViewModel.SelectedItem is not null)
            {
                EntriesList.ScrollIntoView(ViewModel.SelectedItem);
            }
        }

        /// <summary>
        /// A single click only selects; pasting needs a double-tap, Enter or the row's Paste
        /// button.
        /// </summary>
        private void EntriesList_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (e.ClickedItem is HistoryItemViewModel item)
            {
                ViewModel.SelectedItem = item;
            }
        }

        private void EntriesList_DoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
        {
            // Relies on SelectedItem, which a click on the row sets through EntriesList_ItemClick.
            if (ViewModel.SelectedItem is not null)
            {
                ViewModel.PasteCommand.Execute(ViewModel.SelectedItem);
            }
        }

        private void Paste_Click(object sender, RoutedEventArgs e)
        {
            // The Tag carries the row's item; a sender without a HistoryItemViewModel Tag does
            // nothing, as in the Copy, Pin and Delete handlers.
            if (sender is FrameworkElement { Tag: HistoryItemViewModel item })
            {
                ViewModel.PasteCommand.Execute(item);
            }
        }

        private void Copy_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: HistoryItemViewModel item })
            {
                ViewModel.CopyCommand.Execute(item);
            }
        }

        private void Pin_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: HistoryItemViewModel item })
            {
                ViewModel.TogglePinCommand.Execute(item);
            }
        }

        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { Tag: HistoryItemViewModel item })
            {
                ViewModel.DeleteCommand.Execute(item);
            }
        }
    }
}
