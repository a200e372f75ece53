/*
 * Wires the main window's sidebar drag-and-drop, the inline folder rename, the single-choice
 * preference rows and a save helper. A drag carries a draft or folder uid in a custom format. Drop
 * handlers read that uid back and pass it to the model (PlaceFolder, MoveToFolder) or to a
 * caller's callback, while Line draws an insertion marker during hover. Starting a draft drag
 * records its source in _model.DragFrom and calls ShowPinDrop; the drop handlers and DropCompleted
 * call HidePinDrop. Exceptions in dialogs, drops, drags and saves are logged through Timing.Log
 * and not rethrown.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.ApplicationModel.Resources;
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace AIWritingPal
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Returns true only when the primary button is chosen, so Close, Escape or any exception
        /// while building or showing the dialog (logged) all count as not confirmed.
        /// </summary>
        private async Task<bool> ConfirmDeleteAsync(string title, string body, string action)
        {
            try
            {
                // XamlRoot ties the dialog to this window's tree, which WinUI needs before
                // ShowAsync, and RequestedTheme copies the root's current theme.
                var dialog = new ContentDialog
                {
                    Title = title,
                    Content = new TextBlock { Text = body, TextWrapping = TextWrapping.Wrap },
                    PrimaryButtonText = action,
                    CloseButtonText = L10n.T("app.action.cancel"),
                    DefaultButton = ContentDialogButton.Primary,
                    XamlRoot = Root.XamlRoot,
                    RequestedTheme = Root.ActualTheme,
                };
                return await dialog.ShowAsync() == ContentDialogResult.Primary;
            }
            catch (Exception e)
            {
                Timing.Log("dialog: " + e.Message);
                return false;
            }
        }

        /// Drops onto a folder row: a dragged folder is placed before/after it, a dragged draft moves into it.
        private void AcceptFolderDrop(Control row, FolderRow folder)
        {
            row.AllowDrop = true;
            // A folder shows where it would land; a draft shades the row it would move into.
            row.DragOver += delegate (object _, DragEventArgs e)
            {
                // For a folder drag, the pointer's half picks where the marker goes: with row
                // height 40 and Y 25, 25 >= 20, so the marker is drawn below the row.
                if (e.DataView.Contains(FolderFormat)) Line(row, e.GetPosition(row).Y >= row.ActualHeight / 2);
                else if (e.DataView.Contains(DraftFormat)) row.Background = Ui.Theme("SubtleFillColorSecondaryBrush");
                else return;
                // Only reached after one of the two formats matched; other data returns first,
                // leaves AcceptedOperation unset and is refused.
                e.AcceptedOperation = e.DataView.RequestedOperation;
            };
            // Leave clears both indicators because it cannot tell which format was hovering.
            row.DragLeave += delegate { Line(row, null); row.ClearValue(Control.BackgroundProperty); };
            row.Drop += async delegate (object _, DragEventArgs e)
            {
                // The half is read before the indicators are cleared and before any await, while
                // the event position is current.
                bool below = e.GetPosition(row).Y >= row.ActualHeight / 2;
                Line(row, null);
                row.ClearValue(Control.BackgroundProperty);
                // The deferral keeps the drop open across the GetDataAsync awaits; finally
                // completes it and hides the pin target even when reading fails.
                var deferral = e.GetDeferral();
                try
                {
                    try
                    {
                        if (e.DataView.Contains(FolderFormat) && await e.DataView.GetDataAsync(FolderFormat) is string folderUid)
                        {
                            // The dragged folder goes to the target's index in _model.Folders, or
                            // one past it for the lower half: a target at 2 dropped low gives
                            // PlaceFolder(uid, 3). If the target is missing (-1), nothing moves.
                            int at = _model.Folders.FindIndex(x => x.Uid == folder.Uid);
                            if (at >= 0)
                                _model.PlaceFolder(folderUid, below ? at + 1 : at);
                        }
                        else if (e.DataView.Contains(DraftFormat) && await e.DataView.GetDataAsync(DraftFormat) is string uid)
                        {
                            _model.MoveToFolder(uid, folder.Uid, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        Timing.Log("drop: " + ex.Message);
                    }
                }
                finally
                {
                    deferral.Complete();
                    HidePinDrop();
                }
            };
        }

        /// Drop a dragged draft onto an element: the handler gets the draft and whether it landed on the lower half.
        private void AcceptDraftDrop(FrameworkElement el, Action<string, bool> dropped)
        {
            // The insertion marker needs a Control; other elements still accept drafts, just
            // without a marker.
            Control? lineOn = el as Control;
            el.AllowDrop = true;
            el.DragOver += delegate (object _, DragEventArgs d)
            {
                if (!d.DataView.Contains(DraftFormat))
                    return;
                // Draft drops here always accept Copy, unlike folder rows, which echo the
                // requested operation.
                d.AcceptedOperation = DataPackageOperation.Copy;
                if (lineOn != null)
                {
                    Line(lineOn, d.GetPosition(el).Y >= el.ActualHeight / 2);
                }
            };
            el.DragLeave += delegate (object _, DragEventArgs _) { if (lineOn != null) Line(lineOn, null); };
            el.Drop += async delegate (object _, DragEventArgs d)
            {
                bool below = d.GetPosition(el).Y >= el.ActualHeight / 2;
                if (lineOn != null) Line(lineOn, null);
                // Foreign data returns before the deferral, so HidePinDrop is not called on this
                // path.
                if (!d.DataView.Contains(DraftFormat))
                    return;
                var deferral = d.GetDeferral();
                try
                {
                    try
                    {
                        if (await d.DataView.GetDataAsync(DraftFormat) is string uid)
                        {
                            // The callback receives the draft uid and whether it landed on the
                            // lower half.
                            dropped(uid, below);
                        }
                    }
                    catch (Exception e)
                    {
                        Timing.Log("drop: " + e.Message);
                    }
                }
                finally
                {
                    deferral.Complete();
                    HidePinDrop();
                }
            };
        }

        /// Inline rename of a folder row; Enter/focus-lost commits, Escape cancels.
        private void BeginFolderRename(string uid, TextBox b)
        {
            // done makes the first of Enter, Escape or focus loss win. Without it, a LostFocus
            // after Enter would rename again, and one after Escape would rename despite the
            // cancel.
            bool done = false;
            void Commit(bool keep)
            {
                if (done) return;
                done = true;
                if (keep)
                    _model.RenameFolder(uid, b.Text);
                else
                {
                    // Cancel only clears the rename state, empties _sideKey and notifies; the
                    // folder name is untouched.
                    _model.RenamingFolder = null;
                    _sideKey = "";
                    _model.Notify();
                }
            }
            b.KeyDown += delegate (object _, KeyRoutedEventArgs e) { if (e.Key == VirtualKey.Enter) { e.Handled = true; Commit(true); } else if (e.Key == VirtualKey.Escape) { e.Handled = true; Commit(false); } };
            b.LostFocus += delegate { Commit(true); };
            // Focus and select-all wait for Loaded, because the box cannot take focus before it is
            // in the tree.
            b.Loaded += delegate { b.Focus(FocusState.Programmatic); b.SelectAll(); };
        }

        /// Makes a side entry draggable as a draft; its markdown also travels as a temporary file.
        private void MakeDraftDraggable(UIElement el, string uid, SideGroup? group)
        {
            el.CanDrag = true;
            el.DragStarting += async delegate (UIElement _, DragStartingEventArgs e)
            {
                e.Data.SetData(DraftFormat, uid);
                // A null group is recorded as the Recent group.
                _model.DragFrom = group ?? new SideGroup.Recent();
                ShowPinDrop();
                // The deferral holds the drag start while the markdown is fetched and written to
                // disk.
                var deferral = e.GetDeferral();
                try
                {
                    try
                    {
                        // The temporary file is attached only when Markdown yields a tuple; the
                        // uid in DraftFormat travels either way.
                        if (await _model.Markdown(uid) is (var first, var md))
                        {
                            // Each drag gets its own folder named with the first 8 hex digits of a
                            // new GUID, so two drags producing the same file name do not overwrite
                            // each other.
                            string temp = Path.Combine(Path.GetTempPath(), "AIWritingPal-drag-" + Guid.NewGuid().ToString("N")[..8]);
                            Directory.CreateDirectory(temp);
                            // The file name comes from FileBase with the live doc's first
                            // sentence, or an empty string when the draft is not among LiveDocs.
                            string tempPath = Path.Combine(temp, AppModel.FileBase(first, _model.LiveDocs.FirstOrDefault(x => x.Uid == uid)?.FirstSentence ?? "") + ".md");
                            await File.WriteAllTextAsync(tempPath, md);
                            e.Data.SetStorageItems([await Windows.Storage.StorageFile.GetFileFromPathAsync(tempPath)]);
                        }
                        // Copy is requested even when no file could be attached.
                        e.Data.RequestedOperation = DataPackageOperation.Copy;
                    }
                    catch (Exception ex)
                    {
                        Timing.Log("drag: " + ex.Message);
                    }
                }
                finally
                {
                    deferral.Complete();
                }
            };
            // DropCompleted fires however the drag ends, including a cancel or a drop elsewhere,
            // so the pin target is always hidden afterward.
            el.DropCompleted += delegate { HidePinDrop(); };
        }

        /// <summary>
        /// Builds a labelled row of toggle buttons acting as one choice: each gets an equal star
        /// column (three options take a third each), and the one whose value equals current starts
        /// checked.
        /// </summary>
        private void AddChoiceRow(StackPanel box, string label, string current, (string Value, string Label)[] options, Func<Prefs, string, Prefs> set)
        {
            var col = new StackPanel { Spacing = 4 };
            col.Children.Add(Ui.Text(L10n.T(label), 12, true, true));
            var row = new Grid { ColumnSpacing = 4 };
            for (int i = 0; i < options.Length; i++)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var (value, lbl) = options[i];
                var b = new ToggleButton { Content = lbl, IsChecked = value == current, HorizontalAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(4, 5, 4, 6), FontSize = 13 };
                // A click toggles the clicked button itself. Resetting every button to t == b
                // keeps it checked even on a second click, and set maps the current Prefs and the
                // chosen value to the new Prefs.
                b.Click += delegate { foreach (var t in row.Children.OfType<ToggleButton>()) t.IsChecked = t == b; _model.SetPrefs(set(_model.Prefs, value)); };
                Grid.SetColumn(b, i);
                row.Children.Add(b);
            }
            col.Children.Add(row);
            box.Children.Add(col);
        }

        /// <summary>
        /// Both toggles copy Prefs with one field changed and hand the copy to SetPrefs.
        /// </summary>
        private void Focus_Toggled(object sender, RoutedEventArgs e) => _model.SetPrefs(_model.Prefs with { FocusParagraph = ((ToggleSwitch)sender).IsOn });
        private void Authorship_Toggled(object sender, RoutedEventArgs e) => _model.SetPrefs(_model.Prefs with { ShowAuthorship = ((ToggleSwitch)sender).IsOn });

        private async Task SaveFileAsync(string name, byte[] data)
        {
            try
            {
                // When DebugScript.SaveDir is set, the bytes go straight into that folder and no
                // picker is shown.
                if (DebugScript.SaveDir is { } dir)
                {
                    await File.WriteAllBytesAsync(Path.Combine(dir, name), data);
                    Timing.Log($"[script] saved {name} {data.Length} bytes");
                    return;
                }
                var picker = new Windows.Storage.Pickers.FileSavePicker { SuggestedFileName = Path.GetFileNameWithoutExtension(name) };
                string ext = Path.GetExtension(name);
                // The file type comes from the name: "notes.docx" suggests "notes" with a choice
                // labelled "DOCX" for ".docx".
                picker.FileTypeChoices.Add(ext.TrimStart('.').ToUpperInvariant(), [ext]);
                // A desktop WinUI picker must be given the window handle before it is shown.
                WinRT.Interop.InitializeWithWindow.Initialize(picker, Hwnd);
                var file = await picker.PickSaveFileAsync();
                // A cancelled picker returns null, and nothing is written.
                if (file != null) await File.WriteAllBytesAsync(file.Path, data);
            }
            catch (Exception e)
            {
                Timing.Log("save: " + e.Message);
            }
        }
    }
}
