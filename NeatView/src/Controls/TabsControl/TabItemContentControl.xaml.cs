using System.Windows;
using System.Windows.Controls;

namespace NeatView.Controls.TabsControl
{
   /// <summary>
   /// Ein TabItemControl mit einem <see cref="SubDialogOverlayWithPanes"/>, in dem ein temporärer SubDialog
   /// platziert werden kann.
   /// </summary>
   public partial class TabItemContentControl : UserControl, Misc.ITabOverlay
   {
      /// <summary>
      /// The content is just the overlay declared in the XAML, which hosts temporary sub-dialogs.
      /// </summary>
      public TabItemContentControl()
      {
         this.InitializeComponent();
      }

      public SubDialogOverlay Overlay => this.DialogOverlay.MainOverlay;
   }
}
