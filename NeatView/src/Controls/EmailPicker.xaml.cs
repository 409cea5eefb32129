/*
 * Edits a list of email addresses as pills in a wrap panel in front of a text editor, with a
 * suggestion popup filtered from a caller-supplied list. Typed text is committed on a separator
 * key, Enter, Tab or focus loss. Each committed or loaded entry goes into the private _items list,
 * after which RebuildPills redraws every pill and SyncEmailsProperty writes back the bound
 * properties. Emails and SelectedEmails carry only entries that match the email pattern, while
 * invalid entries stay in _items and show as red dashed text. Setting Emails from outside replaces
 * _items entirely, and a flag stops the control's own write-back from reloading it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using NeatView.Extent;

namespace NeatView.Controls
{
   public partial class EmailPicker : UserControl
   {
      // The valid email entries, separated by semicolons.
      public string Emails
      {
         get { return (string)GetValue(EmailsProperty); }
         set { SetValue(EmailsProperty, value); }
      }

      /// <summary>
      /// It returns only the entries which are validated as emails.
      /// </summary>
      public IReadOnlyList<string> SelectedEmails
      {
         get { return (IReadOnlyList<string>)GetValue(SelectedEmailsProperty); }
         private set { SetValue(SelectedEmailsKey, value); }
      }

      public IEnumerable Suggestions
      {
         get { return (IEnumerable)GetValue(SuggestionsProperty); }
         set { SetValue(SuggestionsProperty, value); }
      }

      public string Placeholder
      {
         get { return (string)GetValue(PlaceholderProperty); }
         set { SetValue(PlaceholderProperty, value); }
      }

      public bool AllowDuplicates
      {
         get { return (bool)GetValue(AllowDuplicatesProperty); }
         set { SetValue(AllowDuplicatesProperty, value); }
      }

      public int MaxSuggestions
      {
         get { return (int)GetValue(MaxSuggestionsProperty); }
         set { SetValue(MaxSuggestionsProperty, value); }
      }

      #region Dependency properties

      public static readonly DependencyProperty EmailsProperty =
          DependencyProperty.Register(
            nameof(Emails),
            typeof(string),
            typeof(EmailPicker),
            new FrameworkPropertyMetadata(
               string.Empty,
               FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
               OnEmailsChanged));

      // Both a properties key and a property, because we need to be able to change the value
      private static readonly DependencyPropertyKey SelectedEmailsKey =
          DependencyProperty.RegisterReadOnly(
            nameof(SelectedEmails),
            typeof(IReadOnlyList<string>),
            typeof(EmailPicker),
            new PropertyMetadata(new List<string>()));

      public static readonly DependencyProperty SelectedEmailsProperty = SelectedEmailsKey.DependencyProperty;

      public static readonly DependencyProperty SuggestionsProperty =
          DependencyProperty.Register(
            nameof(Suggestions),
            typeof(IEnumerable),
            typeof(EmailPicker),
            new PropertyMetadata(null));

      public static readonly DependencyProperty PlaceholderProperty =
          DependencyProperty.Register(
            nameof(Placeholder),
            typeof(string),
            typeof(EmailPicker),
            new PropertyMetadata("Add email…", OnPlaceholderChanged));

      public static readonly DependencyProperty AllowDuplicatesProperty =
          DependencyProperty.Register(
            nameof(AllowDuplicates),
            typeof(bool),
            typeof(EmailPicker),
            new PropertyMetadata(false));

      public static readonly DependencyProperty MaxSuggestionsProperty =
          DependencyProperty.Register(
            nameof(MaxSuggestions),
            typeof(int),
            typeof(EmailPicker),
            new PropertyMetadata(8));

      #endregion

      /// <summary>
      /// Used both to split typed or bound text and to detect a commit keystroke; because "; " is
      /// covered, the string SyncEmailsProperty writes splits back into the same entries.
      /// </summary>
      private static readonly char[] Separators = new[] { ',', ';', ' ', '\t', '\r', '\n' };

      /// <summary>
      /// Every entry shown as a pill or as red text, valid or not, in display order; it is the
      /// source for the pills and for both bound values.
      /// </summary>
      private readonly List<string> _items = new List<string>();
      /// <summary>
      /// Set only while SyncEmailsProperty writes Emails, so OnEmailsChanged skips reloading _items
      /// from the string the control itself produced.
      /// </summary>
      private bool _suppressEmailsSync;

      private static readonly Regex EmailRegex =
          new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);

      // The avatar brush of the pill (and of the suggestion) is picked by a hash of the address (the same address always gets the same color).
      // These names refer to themed brush resources, so the colors follow the theme.
      private static readonly string[] AvatarBrushKeys = new[]
      {
         "BlueBrush", "GreenBrush", "VioletBrush", "OrangeBrush", "AmberBrush", "RedBrush"
      };

      /// <summary>
      /// Row data for the suggestion list; its brush is resolved when the entry is built, not kept
      /// as a resource reference.
      /// </summary>
      private sealed class SuggestionEntry
      {
         public string Email { get; set; }
         public string Initial { get; set; }
         public Brush AvatarBrush { get; set; }
      }

      /// <summary>
      /// The handlers are attached after InitializeComponent because the PART_ fields are only set
      /// by it.
      /// </summary>
      public EmailPicker()
      {
         this.InitializeComponent();

         this.PART_Editor.TextChanged += this.OnEditorTextChanged;
         this.PART_Editor.PreviewKeyDown += this.OnEditorPreviewKeyDown;
         this.PART_Editor.PreviewTextInput += this.OnEditorPreviewTextInput;
         this.PART_Editor.LostKeyboardFocus += this.OnEditorLostKeyboardFocus;

         this.RootBorder.PreviewMouseLeftButtonDown += this.OnRootBorderClicked;
         this.PART_SuggestionList.PreviewMouseLeftButtonUp += this.OnSuggestionClicked;

         this.UpdateWatermark();
      }

      #region Dependency callbacks

      private static void OnEmailsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         EmailPicker picker = (EmailPicker)d;
         if (picker._suppressEmailsSync)
         {
            return;
         }

         picker.LoadFromEmailsString((string)e.NewValue);
      }

      private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
      {
         ((EmailPicker)d).UpdateWatermark();
      }

      #endregion

      #region Interaction

      private void OnRootBorderClicked(object sender, MouseButtonEventArgs e)
      {
         // Clicks inside the editor pass through so the caret lands where clicked; other clicks in
         // the border focus the editor with the caret at the end.
         if (IsDescendantOf(e.OriginalSource as DependencyObject, this.PART_Editor))
         {
            return;
         }

         this.PART_Editor.Focus();
         this.PART_Editor.CaretIndex = this.PART_Editor.Text.Length;
         e.Handled = true;
      }

      private void OnEditorTextChanged(object sender, TextChangedEventArgs e)
      {
         this.RefreshSuggestions();
      }

      private void OnEditorPreviewTextInput(object sender, TextCompositionEventArgs e)
      {
         // Only a single typed separator character commits; the separator is swallowed even when
         // the editor is blank, so it never reaches the text. Longer input is left alone and is
         // split at commit time instead.
         if (e.Text.Length == 1 && Array.IndexOf(Separators, e.Text[0]) >= 0)
         {
            if (!string.IsNullOrWhiteSpace(this.PART_Editor.Text))
            {
               this.CommitTypedText();
            }

            e.Handled = true;
         }
      }

      private void OnEditorPreviewKeyDown(object sender, KeyEventArgs e)
      {
         switch (e.Key)
         {
            case Key.Enter:
               this.ConfirmCurrent();
               e.Handled = true;
               break;

            case Key.Tab:
               // A selected suggestion in the open popup wins over the typed text.
               if (this.PART_Popup.IsOpen
                  && this.PART_SuggestionList.SelectedItem is SuggestionEntry suggestion)
               {
                  this.AddEmail(suggestion.Email);
                  this.PART_Editor.Clear();
                  this.ClosePopup();
                  e.Handled = true;
               }
               else if (!string.IsNullOrWhiteSpace(this.PART_Editor.Text))
               {
                  // Tab leaves the control only when every typed part was valid; if any part was
                  // invalid the key is handled and focus stays here, though the invalid parts are
                  // still added.
                  e.Handled = !this.CommitTypedText();
               }
               break;

            case Key.Down:
               // The popup is refilled first when closed, so the move acts on a current list.
               if (!this.PART_Popup.IsOpen)
               {
                  this.RefreshSuggestions();
               }
               this.MoveSuggestionSelection(1);
               e.Handled = true;
               break;

            case Key.Up:
               this.MoveSuggestionSelection(-1);
               e.Handled = true;
               break;

            case Key.Escape:
               this.ClosePopup();
               e.Handled = true;
               break;

            case Key.Back:
               // Backspace in an empty editor removes the last entry by value through RemoveEmail.
               if (this.PART_Editor.Text.Length == 0 && this._items.Count > 0)
               {
                  this.RemoveEmail(this._items[this._items.Count - 1]);
                  e.Handled = true;
               }
               break;
         }
      }

      private void OnEditorLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
      {
         // Focus moving into the popup, e.g. while a suggestion is clicked, must not commit or
         // close it, or the click would find the list already gone.
         if (this.IsWithinPopup(e.NewFocus as DependencyObject))
         {
            return;
         }

         if (!string.IsNullOrWhiteSpace(this.PART_Editor.Text))
         {
            this.CommitTypedText();
         }

         this.ClosePopup();
      }

      private void OnSuggestionClicked(object sender, MouseButtonEventArgs e)
      {
         DependencyObject hit = e.OriginalSource as DependencyObject;
         // ContainerFromElement maps the clicked visual to its ListBoxItem; clicks outside any
         // item, such as on the scroll bar, give null and are ignored.
         ListBoxItem item = ItemsControl.ContainerFromElement(this.PART_SuggestionList, hit) as ListBoxItem;
         SuggestionEntry suggestion = item?.DataContext as SuggestionEntry;
         if (suggestion != null)
         {
            this.AddEmail(suggestion.Email);
            this.PART_Editor.Clear();
            this.ClosePopup();
            // Focus returns to the editor so typing can continue after a mouse pick.
            this.PART_Editor.Focus();
         }
      }

      #endregion

      #region Behavior

      private void ConfirmCurrent()
      {
         // RefreshSuggestions selects the first match whenever it fills the list, so Enter with
         // the popup open takes match 0 unless the arrows moved the selection; otherwise the typed
         // text is committed.
         if (this.PART_Popup.IsOpen && this.PART_SuggestionList.SelectedItem is SuggestionEntry suggestion)
         {
            this.AddEmail(suggestion.Email);
            this.PART_Editor.Clear();
            this.ClosePopup();
            return;
         }

         if (!string.IsNullOrWhiteSpace(this.PART_Editor.Text))
         {
            this.CommitTypedText();
         }
      }

      private bool CommitTypedText()
      {
         string[] parts = this.PART_Editor.Text.Split(Separators, StringSplitOptions.RemoveEmptyEntries);
         bool allValid = true;
         foreach (string part in parts)
         {
            // Invalid inputs are added as well, they show up in the box with a
            // dashed red underline.
            if (!IsValidEmail(part))
            {
               allValid = false;
            }

            this.AddEmail(part);
         }

         // Clearing raises TextChanged, which calls RefreshSuggestions with an empty query and so
         // closes the popup as well.
         this.PART_Editor.Clear();
         this.ClosePopup();
         return allValid;
      }

      private void AddEmail(string email)
      {
         // Whitespace-only input trims to empty and is ignored.
         email = (email ?? string.Empty).Trim();
         if (email.Length == 0)
         {
            return;
         }

         if (!this.AllowDuplicates
            && this._items.Any(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase)))
         {
            return;
         }

         // Each addition rebuilds all pills and rewrites both bound properties.
         this._items.Add(email);
         this.RebuildPills();
         this.SyncEmailsProperty();
      }

      private void RemoveEmail(string email)
      {
         // Removal is by value, so the first entry equal to this string (ordinal, case-sensitive)
         // is the one removed.
         this._items.Remove(email);
         this.RebuildPills();
         this.SyncEmailsProperty();
         this.PART_Editor.Focus();
      }

      /// <summary>
      /// Replaces all entries from a bound string, with the same trimming and duplicate rule as
      /// AddEmail but in one pass with a single rebuild; invalid parts are kept and shown, and only
      /// the rewritten Emails drops them.
      /// </summary>
      private void LoadFromEmailsString(string value)
      {
         this._items.Clear();

         if (!string.IsNullOrWhiteSpace(value))
         {
            foreach (string part in value.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
               string email = part.Trim();
               if (email.Length == 0)
               {
                  continue;
               }

               if (!this.AllowDuplicates
                  && this._items.Any(x => string.Equals(x, email, StringComparison.OrdinalIgnoreCase)))
               {
                  continue;
               }

               this._items.Add(email);
            }
         }

         this.RebuildPills();
         this.SyncEmailsProperty();
      }

      private void SyncEmailsProperty()
      {
         // Only pattern-matching entries reach the bound values; a fresh list is built on each
         // call, so SelectedEmails gets a new reference on every sync.
         List<string> valid = this._items.Where(IsValidEmail).ToList();

         // Without this flag OnEmailsChanged would reload _items from the valid-only string, and
         // the red invalid entries would disappear from the box.
         this._suppressEmailsSync = true;
         this.Emails = string.Join("; ", valid);
         this.SelectedEmails = valid;
         this._suppressEmailsSync = false;
      }
      
      /// <summary>
      /// It rebuilds the entries in front of the editor.
      /// </summary>
      private void RebuildPills()
      {
         // Without the panel nothing is drawn; _items and the bound values are still updated by
         // the caller.
         if (this.PART_WrapPanel == null)
         {
            return;
         }

         // Every child of the panel except the editor is a pill.
         for (int i = this.PART_WrapPanel.Children.Count - 1; i >= 0; i--)
         {
            // Walking backwards keeps the indices of the remaining children valid while removing.
            if (!ReferenceEquals(this.PART_WrapPanel.Children[i], this.PART_Editor))
            {
               this.PART_WrapPanel.Children.RemoveAt(i);
            }
         }

         // Pills are inserted before the editor in _items order: with items [a, b], the children
         // go from [Editor] to [a, b, Editor].
         int index = this.PART_WrapPanel.Children.IndexOf(this.PART_Editor);
         foreach (string item in this._items)
         {
            this.PART_WrapPanel.Children.Insert(index++, this.CreatePill(item));
         }

         this.UpdateWatermark();
      }

      /// <summary>
      /// Instantiates the box entry for an address: an avatar + text + ✕ one for the valid,
      /// a dashed/red text-only look for the invalid.
      /// </summary>
      private FrameworkElement CreatePill(string email)
      {
         // Validity is judged by the same test SyncEmailsProperty uses, so every red entry is one
         // left out of Emails.
         return IsValidEmail(email)
            ? (FrameworkElement) this.CreateValidPill(email)
            : this.CreateInvalidEntry(email);
      }

      /// <summary>
      /// A valid address: avatar + text + ✕, in a pill-shaped container.
      /// Built in code because the colors are tied to the address (hash).
      /// </summary>
      private FrameworkElement CreateValidPill(string email)
      {
         Border border = new Border
         {
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(3, 2, 4, 2),
            Margin = new Thickness(2),
            VerticalAlignment = VerticalAlignment.Center,
            SnapsToDevicePixels = true,
            Tag = "PillPart"
         };
         // Resource references rather than fixed brushes let the pill follow a theme change
         // without a rebuild.
         border.SetResourceReference(Control.BackgroundProperty, "Highlight20Brush");
         border.SetResourceReference(Control.BorderBrushProperty, "Highlight40Brush");

         StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal, Tag = "PillPart" };
         panel.Children.Add(this.CreateAvatar(email));
         panel.Children.Add(new TextBlock
         {
            Text = email,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 4, 0),
            FontSize = 13,
            Tag = "PillPart"
         });
         panel.Children.Add(this.CreateRemoveButton(email));

         border.Child = panel;
         return border;
      }

      /// <summary>
      /// Text-only version of an invalid input: no avatar, no pill, a dashed red
      /// underline marks the candidate as not included.
      /// </summary>
      private FrameworkElement CreateInvalidEntry(string email)
      {
         TextBlock block = new TextBlock
         {
            Text = email,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            Margin = new Thickness(5, 2, 5, 2),
            Padding = new Thickness(0, 0, 0, 3),
            TextDecorations = this.CreateRedDashedUnderline(),
            ToolTip = "Not a valid email address - it won't be included in the result"
         };
         block.SetResourceReference(TextBlock.ForegroundProperty, "ForegroundBrush");
         return block;
      }

      /// <summary>
      /// A dashed, red underline, in the application's theme red (RedBrush). It's generated in code:
      /// WPF has no dashed underline preset.
      /// </summary>
      private TextDecorationCollection CreateRedDashedUnderline()
      {
         // The brush is looked up once and the pen frozen, so unlike the pill colors this
         // underline picks up a theme change only when the pills are rebuilt; a missing RedBrush
         // falls back to plain red.
         Brush brush = this.TryFindResource("RedBrush") as Brush ?? Brushes.Red;
         Pen pen = new Pen(brush, 1.6) { DashStyle = DashStyles.Dash };
         pen.Freeze();

         return new TextDecorationCollection
         {
            new TextDecoration
            {
               Location = TextDecorationLocation.Underline,
               Pen = pen,
               PenThicknessUnit = TextDecorationUnit.Pixel,
               PenOffset = 2,
               PenOffsetUnit = TextDecorationUnit.Pixel
            }
         };
      }

      private FrameworkElement CreateAvatar(string email)
      {
         Border avatar = new Border
         {
            Width = 20,
            Height = 20,
            CornerRadius = new CornerRadius(10),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "PillPart"
         };
         // Uses the same key that ResolveAvatarBrush looks up for the suggestion row, so the pill
         // and suggestion avatars of one address match.
         avatar.SetResourceReference(Control.BackgroundProperty, GetAvatarBrushKey(email));

         avatar.Child = new TextBlock
         {
            Text = GetInitial(email),
            Foreground = Brushes.White,
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "PillPart"
         };
         return avatar;
      }

      private FrameworkElement CreateRemoveButton(string email)
      {
         TextBlock glyph = new TextBlock
         {
            Text = "✕",
            FontSize = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "PillPart"
         };
         glyph.SetResourceReference(TextBlock.ForegroundProperty, "Foreground60Brush");

         Border button = new Border
         {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            Background = Brushes.Transparent,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            Child = glyph,
            Tag = "PillPart"
         };
         // Hover switches to themed brushes; leaving restores the transparent background and the
         // dimmed glyph.
         button.MouseEnter += (s, e) =>
         {
            button.SetResourceReference(Control.BackgroundProperty, "Highlight40Brush");
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "ForegroundBrush");
         };
         button.MouseLeave += (s, e) =>
         {
            button.Background = Brushes.Transparent;
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "Foreground60Brush");
         };
         button.MouseLeftButtonUp += (s, e) =>
         {
            // The handler captured this address string, so the click removes that entry by value,
            // and RemoveEmail also returns focus to the editor.
            e.Handled = true;
            this.RemoveEmail(email);
         };
         return button;
      }

      #endregion

      #region Suggestions

      private void RefreshSuggestions()
      {
         string query = this.PART_Editor.Text.Trim();
         // An empty or blank query, or no suggestion source, closes the popup instead of listing
         // everything.
         if (query.Length == 0 || this.Suggestions == null)
         {
            this.ClosePopup();
            return;
         }

         // Non-string items are skipped; matching is a case-insensitive substring test, addresses
         // already added are left out unless duplicates are allowed, and case variants count once.
         // Distinct runs before Take, so the cap counts unique addresses, and Math.Max keeps at
         // least one: MaxSuggestions 0 still shows one match.
         List<SuggestionEntry> matches = this.Suggestions.OfType<string>()
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Where(s => s.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
            .Where(s => this.AllowDuplicates || !this._items.Any(x => string.Equals(x, s, StringComparison.OrdinalIgnoreCase)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(Math.Max(1, this.MaxSuggestions))
            .Select(s => new SuggestionEntry
            {
               Email = s,
               Initial = GetInitial(s),
               AvatarBrush = this.ResolveAvatarBrush(s)
            })
            .ToList();

         if (matches.Count == 0)
         {
            this.ClosePopup();
            return;
         }

         this.PART_SuggestionList.ItemsSource = matches;
         // The first match is preselected so Enter or Tab picks it without arrow keys.
         this.PART_SuggestionList.SelectedIndex = 0;
         this.PART_Popup.IsOpen = true;
      }

      private void MoveSuggestionSelection(int delta)
      {
         int count = this.PART_SuggestionList.Items.Count;
         if (!this.PART_Popup.IsOpen || count == 0)
         {
            return;
         }

         // The selection wraps at both ends: with 3 items, moving down from index 2 gives 3, reset
         // to 0; moving up from 0 gives -1, set to 2.
         int index = this.PART_SuggestionList.SelectedIndex + delta;
         if (index < 0)
         {
            index = count - 1;
         }
         else if (index >= count)
         {
            index = 0;
         }

         this.PART_SuggestionList.SelectedIndex = index;
         this.PART_SuggestionList.ScrollIntoView(this.PART_SuggestionList.SelectedItem);
      }

      private void ClosePopup()
      {
         this.PART_Popup.IsOpen = false;
      }

      private bool IsWithinPopup(DependencyObject node)
      {
         // The popup's content is hosted in its own visual tree, so both the popup and the list
         // are tried as ancestors.
         return IsDescendantOf(node, this.PART_Popup) || IsDescendantOf(node, this.PART_SuggestionList);
      }

      #endregion

      #region Helpers

      private static bool IsDescendantOf(DependencyObject node, DependencyObject ancestor)
      {
         while (node != null)
         {
            if (ReferenceEquals(node, ancestor))
            {
               return true;
            }

            // Visuals are walked through the visual tree and other elements, such as text content
            // elements, through the logical tree, since VisualTreeHelper accepts only visuals.
            node = node is System.Windows.Media.Visual || node is System.Windows.Media.Media3D.Visual3D
               ? VisualTreeHelper.GetParent(node)
               : LogicalTreeHelper.GetParent(node);
         }

         return false;
      }

      private void UpdateWatermark()
      {
         // The placeholder shows only while there are no entries at all, valid or invalid; a null
         // Placeholder shows nothing.
         Watermark.SetText(this.PART_Editor, this._items.Count == 0 ? (this.Placeholder ?? string.Empty) : string.Empty);
      }

      private static bool IsValidEmail(string email)
      {
         return !string.IsNullOrWhiteSpace(email) && EmailRegex.IsMatch(email.Trim());
      }

      private static string GetInitial(string email)
      {
         return string.IsNullOrEmpty(email) ? "?" : char.ToUpperInvariant(email[0]).ToString();
      }

      /// <summary>
      /// The brush RESOURCE key (e.g., "BlueBrush") belonging to the address
      /// — the assignment is stable, the same address always gets the same brush.
      /// </summary>
      private static string GetAvatarBrushKey(string email)
      {
         // The address is lowercased first so that case variants share a color; the absolute hash
         // modulo 6 picks the key, e.g. a hash of 13 gives 13 % 6 = 1, "GreenBrush".
         int hash = Math.Abs((email ?? string.Empty).ToLowerInvariant().GetHashCode());
         return AvatarBrushKeys[hash % AvatarBrushKeys.Length];
      }

      /// <summary>
      /// Resolves the themed avatar brush for an address.
      /// TryFindResource returns null instead of throwing when the resource is missing,
      /// in that case a gray brush is used.
      /// </summary>
      private Brush ResolveAvatarBrush(string email)
      {
         // Used for suggestion rows, which carry a Brush object rather than a resource reference.
         return this.TryFindResource(GetAvatarBrushKey(email)) as Brush ?? Brushes.Gray;
      }

      #endregion
   }
}
