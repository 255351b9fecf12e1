/*
 * Edits one list of saved favorites at a time, either images or text, through the static
 * FavoriteStore. Picking a list entry loads it into the editor, the add button clears the editor
 * for a new entry, and save or delete write through the store and then reread the list. _kind
 * decides which list and panel are active, _editing holds the entry being edited (null for a new
 * one), and _pendingImagePath holds a picked image that is not yet stored. Code-driven changes to
 * the list or input boxes set _loading so the change handlers ignore them.
 */
using Microsoft.Win32;
using Bratetor.Services;
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Bratetor
{
    /// <summary>
    /// 상용이미지/상용문구 관리 창. 제목 목록에서 선택하면 편집하고, 새로 만들기로
    /// 추가하며, 삭제할 수 있다. 모든 변경은 FavoriteStore를 통해 반영된다.
    /// </summary>
    public partial class FavoriteManagerWindow : Window
    {
        private FavoriteKind _kind = FavoriteKind.Text;
        private FavoriteItem? _editing;          // null이면 새로 만들기 상태
        private string? _pendingImagePath;        // 선택만 하고 아직 저장하지 않은 이미지 원본 경로
        private bool _loading;                    // 코드에서 목록/입력칸을 바꿀 때 SelectionChanged 무시

        public FavoriteManagerWindow()
        {
            InitializeComponent();
            // Starting on the text kind runs the same reset path as a tab click, so the list and
            // editor are filled before the window is first shown.
            SelectKind(FavoriteKind.Text);
        }

        private void ImageTab_Click(object sender, RoutedEventArgs e) => SelectKind(FavoriteKind.Image);
        private void TextTab_Click(object sender, RoutedEventArgs e) => SelectKind(FavoriteKind.Text);
        private void Close_Click(object sender, RoutedEventArgs e) => Close();

        /// <summary>
        /// Switches the panels, tab styling and labels to the chosen kind. It drops any unsaved
        /// edit without asking and reloads the list with nothing selected.
        /// </summary>
        private void SelectKind(FavoriteKind kind)
        {
            _kind = kind;
            ImagePanel.Visibility = kind == FavoriteKind.Image ? Visibility.Visible : Visibility.Collapsed;
            TextPanel.Visibility = kind == FavoriteKind.Text ? Visibility.Visible : Visibility.Collapsed;

            ImageTabButton.Background = kind == FavoriteKind.Image ? new SolidColorBrush(Color.FromRgb(234, 243, 255)) : Brushes.White;
            ImageTabButton.BorderBrush = kind == FavoriteKind.Image ? new SolidColorBrush(Color.FromRgb(0, 102, 214)) : new SolidColorBrush(Color.FromRgb(148, 163, 184));
            TextTabButton.Background = kind == FavoriteKind.Text ? new SolidColorBrush(Color.FromRgb(234, 243, 255)) : Brushes.White;
            TextTabButton.BorderBrush = kind == FavoriteKind.Text ? new SolidColorBrush(Color.FromRgb(0, 102, 214)) : new SolidColorBrush(Color.FromRgb(148, 163, 184));

            AddButton.Content = kind == FavoriteKind.Image ? "새 상용이미지" : "새 상용문구";
            TitleLabel.Text = kind == FavoriteKind.Image ? "이미지 간단 설명(제목)" : "상용문구 설명(제목)";

            _editing = null;
            ClearEditor();
            // Passing null selects nothing, so the editor stays in the new-entry state.
            RefreshList(null);
        }

        /// <summary>목록을 다시 읽고, 선택할 항목(또는 새로 만들기 상태)을 반영한다.</summary>
        private void RefreshList(FavoriteItem? select)
        {
            var items = FavoriteStore.ReadAll(_kind);
            // Matches by Path, ignoring case, instead of by object, so the item returned by a save
            // is found again in the newly read list. The result is -1 when select is null or has
            // no match.
            int index = select == null ? -1 : items.FindIndex(item => string.Equals(item.Path, select.Path, StringComparison.OrdinalIgnoreCase));

            // _loading stops the SelectionChanged raised by these assignments from touching the
            // editor. The editor is set explicitly below instead.
            _loading = true;
            ItemList.ItemsSource = items;
            ItemList.SelectedIndex = index;
            _loading = false;

            ListHeaderText.Text = _kind == FavoriteKind.Image ? $"저장된 상용이미지 {items.Count}개" : $"저장된 상용문구 {items.Count}개";
            EmptyListText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // A select that is not found (index -1) falls back to the empty new-entry editor.
            if (index >= 0)
            {
                LoadEditor(items[index]);
            }
            else
            {
                ClearEditor();
            }
        }

        /// <summary>
        /// Runs for user selection only. Deselecting, where SelectedItem is null, resets the editor
        /// to the new-entry state.
        /// </summary>
        private void ItemList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            if (ItemList.SelectedItem is FavoriteItem item)
            {
                LoadEditor(item);
            }
            else
            {
                ClearEditor();
            }
        }

        /// <summary>선택된 항목을 입력칸에 채운다.</summary>
        private void LoadEditor(FavoriteItem item)
        {
            _editing = item;
            // Any image picked while another entry was open is discarded, so a pending image never
            // carries over to a different item.
            _pendingImagePath = null;
            // The TextChanged handlers are suppressed while the boxes are filled, and the save
            // state is computed once at the end.
            _loading = true;

            TitleBox.Text = item.Title;
            if (_kind == FavoriteKind.Image)
            {
                ShowPreview(item.Path);
            }
            else
            {
                // Text content is read from the store at load time rather than taken from the list
                // item.
                TextContentBox.Text = FavoriteStore.ReadText(item);
            }

            _loading = false;
            ClearValidation();
            // Delete is enabled only while an existing item is loaded; ClearEditor disables it
            // again.
            DeleteButton.IsEnabled = true;
            UpdateSaveState();
        }

        /// <summary>입력칸과 미리보기를 비워 새로 만들기 상태로 돌린다.</summary>
        private void ClearEditor()
        {
            _editing = null;
            _pendingImagePath = null;
            // Both boxes are emptied whatever the kind. ShowPreview(null) shows the
            // select-an-image hint, not the file-not-found hint.
            _loading = true;
            TitleBox.Text = "";
            TextContentBox.Text = "";
            ShowPreview(null);
            _loading = false;
            ClearValidation();
            DeleteButton.IsEnabled = false;
            UpdateSaveState();
        }

        private void TitleBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            // Editing the title hides an earlier message, such as a validation reason shown by
            // Save.
            ClearValidation();
            UpdateSaveState();
        }

        private void TextContentBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_loading)
            {
                return;
            }

            // Content edits only recompute the Save button, so any message already shown stays
            // visible.
            UpdateSaveState();
        }

        private void ShowValidation(string message)
        {
            ValidationText.Text = message;
            ValidationText.Visibility = Visibility.Visible;
        }

        private void ClearValidation()
        {
            ValidationText.Text = "";
            // Hidden, unlike Collapsed, keeps the message's layout space reserved.
            ValidationText.Visibility = Visibility.Hidden;
        }

        /// <summary>제목이 올바르고 저장할 내용이 있으면 [저장]을 활성화한다.</summary>
        private void UpdateSaveState()
        {
            // ValidateTitle returns null for a valid title, otherwise a reason string.
            bool titleValid = FavoriteStore.ValidateTitle(TitleBox.Text) == null;
            // An existing item always counts as having content. A new image entry needs a picked
            // file, and a new text entry needs non-blank text; content of only spaces keeps Save
            // disabled. An existing text item with emptied content still enables Save, and
            // SaveTextFavorite then reports the empty content.
            bool hasContent = _kind == FavoriteKind.Image
                ? (_editing != null || _pendingImagePath != null)
                : (_editing != null || TextContentBox.Text.Trim().Length > 0);
            SaveButton.IsEnabled = titleValid && hasContent;
        }

        /// <summary>[새로 만들기] 버튼 공통 처리. 목록 선택을 풀고 입력칸의 포커스를 제목으로 보낸다.</summary>
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // The deselect is muted because ClearEditor runs right after it anyway.
            _loading = true;
            ItemList.SelectedIndex = -1;
            _loading = false;
            ClearEditor();
            TitleBox.Focus();
        }

        private void ChooseImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "이미지 파일|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|모든 파일|*.*",
                Multiselect = false,
            };
            // Cancelling leaves any earlier pending image and its preview unchanged.
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            // The file is only remembered here; it is handed to the store when Save runs.
            _pendingImagePath = dialog.FileName;
            ShowPreview(_pendingImagePath);
            ClearValidation();
            UpdateSaveState();
        }

        private void PreviewLarge_Click(object sender, RoutedEventArgs e)
        {
            // A pending image takes precedence over the stored one, matching what the preview box
            // shows.
            string? path = _pendingImagePath ?? _editing?.Path;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                ShowValidation("미리 볼 이미지가 없습니다. [이미지 선택]으로 이미지를 고르세요.");
                return;
            }

            var window = new ImagePreviewWindow(path)
            {
                Owner = this,
            };
            window.ShowDialog();
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Validation here uses the trimmed title, while UpdateSaveState checks the raw box
            // text.
            string title = TitleBox.Text.Trim();
            string? reason = FavoriteStore.ValidateTitle(title);
            if (reason != null)
            {
                ShowValidation(reason);
                return;
            }

            bool saved;
            // Exceptions from the store and the missing-content checks thrown by the save helpers
            // appear as the validation message. The list is not refreshed in that case.
            try
            {
                saved = _kind == FavoriteKind.Image ? SaveImageFavorite(title) : SaveTextFavorite(title);
            }
            catch (Exception ex)
            {
                ShowValidation(ex.Message);
                return;
            }

            // false means the user declined an overwrite, and the inputs are kept as typed.
            if (!saved)
            {
                return;
            }

            ClearValidation();
            // The helpers have set _editing to the stored item, so the list rereads and reselects
            // it. This also reloads the editor from the store and clears the pending image.
            RefreshList(_editing);
        }

        /// <summary>이미지 상용이미지를 저장한다. 덮어쓰기가 거절되면 false를 돌려준다.</summary>
        private bool SaveImageFavorite(string title)
        {
            if (_editing == null)
            {
                if (_pendingImagePath == null)
                {
                    throw new InvalidOperationException("저장할 이미지를 선택하세요.");
                }

                // The overwrite prompt appears only when another image favorite already uses this
                // title.
                if (FavoriteStore.Exists(FavoriteKind.Image, title) && !ConfirmOverwrite(title, "상용이미지"))
                {
                    return false;
                }

                _editing = FavoriteStore.SaveImage(title, _pendingImagePath);
                _pendingImagePath = null;
                return true;
            }

            // When the title is unchanged under current-culture comparison, no rename happens and
            // no prompt is shown.
            if (!string.Equals(title, _editing.Title, StringComparison.CurrentCulture))
            {
                if (FavoriteStore.Exists(FavoriteKind.Image, title) && !ConfirmOverwrite(title, "상용이미지"))
                {
                    return false;
                }

                // The rename runs first so that ReplaceImage acts on the item under its new title.
                _editing = FavoriteStore.Rename(_editing, title);
            }

            // With no new image chosen, only the rename, if any, is applied.
            if (_pendingImagePath != null)
            {
                _editing = FavoriteStore.ReplaceImage(_editing, _pendingImagePath);
                _pendingImagePath = null;
            }

            return true;
        }

        /// <summary>텍스트 상용문구를 저장한다. 덮어쓰기가 거절되면 false를 돌려준다.</summary>
        private bool SaveTextFavorite(string title)
        {
            // Content is saved as typed; only the blank check uses the trimmed form.
            string content = TextContentBox.Text;
            if (content.Trim().Length == 0)
            {
                throw new InvalidOperationException("저장할 문구를 입력하세요.");
            }

            // For a new entry, _editing is null, so any title counts as changed and a clash with
            // an existing title triggers the prompt.
            bool titleChanged = !string.Equals(title, _editing?.Title, StringComparison.CurrentCulture);
            if (titleChanged && FavoriteStore.Exists(FavoriteKind.Text, title) && !ConfirmOverwrite(title, "상용문구"))
            {
                return false;
            }

            // The old item is kept so its file can be removed once the save has produced a new
            // path. Because the save runs first, a failing SaveText leaves the old file in place.
            var previous = _editing;
            _editing = FavoriteStore.SaveText(title, content);
            if (previous != null && !string.Equals(previous.Path, _editing.Path, StringComparison.OrdinalIgnoreCase))
            {
                // 제목이 바뀌면 저장 파일명도 바뀌므로 이전 파일을 지운다.
                FavoriteStore.Delete(previous);
            }

            return true;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is loaded in the new-entry state, so there is nothing to delete.
            if (_editing == null)
            {
                return;
            }

            string label = _kind == FavoriteKind.Image ? "상용이미지" : "상용문구";
            MessageBoxResult result = NoticeDialog.Show(
                this,
                $"{label} '{_editing.Title}'을(를) 삭제할까요?\n\n삭제한 항목은 되돌릴 수 없습니다.",
                "삭제 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                FavoriteStore.Delete(_editing);
            }
            catch (Exception ex)
            {
                ShowValidation(ex.Message);
                return;
            }

            // After a delete, the list reloads with nothing selected and the editor returns to the
            // new-entry state.
            RefreshList(null);
        }

        /// <summary>같은 제목이 있을 때 덮어써도 되는지 묻는다. 예를 누르면 true.</summary>
        private bool ConfirmOverwrite(string title, string label)
        {
            MessageBoxResult result = NoticeDialog.Show(
                this,
                $"같은 제목의 {label}가 이미 있습니다.\n\n'{title}' 항목을 지금 내용으로 바꿀까요?",
                "덮어쓰기 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            // Any result other than Yes counts as a refusal.
            return result == MessageBoxResult.Yes;
        }

        /// <summary>이미지 미리보기를 갱신한다. path가 없거나 파일이 없으면 안내 문구를 보인다.</summary>
        private void ShowPreview(string? path)
        {
            // A null path shows the select-an-image hint. A path that is non-null but blank or
            // missing shows the not-found hint.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                PreviewImage.Source = null;
                PreviewHint.Text = path == null ? "이미지를 선택하세요." : "이미지 파일을 찾을 수 없습니다.";
                PreviewHint.Visibility = Visibility.Visible;
                return;
            }

            try
            {
                BitmapImage bitmap = new();
                bitmap.BeginInit();
                // OnLoad reads the whole file during EndInit, so no file handle stays open.
                // DecodePixelWidth decodes the image at 480 pixels wide, and the height scales to
                // keep the aspect ratio.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.DecodePixelWidth = 480;
                bitmap.UriSource = new Uri(path, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();
                PreviewImage.Source = bitmap;
                PreviewHint.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Any URI or decoding failure shows a hint instead of propagating.
                PreviewImage.Source = null;
                PreviewHint.Text = "이미지를 열 수 없습니다. 다른 이미지 파일을 선택하세요.";
                PreviewHint.Visibility = Visibility.Visible;
            }
        }
    }
}
