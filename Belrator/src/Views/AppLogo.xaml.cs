/*
 * Plays a one-shot "Appear" storyboard when the control loads, and runs a "Lights" storyboard only
 * while it is both loaded and IsAnimated is true. The Loaded handler and the IsAnimated change
 * callback both go through UpdateAnimationState. The _storyboard field records whether Lights is
 * running, so it is never started twice. StopAnimation clears that field, so a later start can
 * begin again. Unloading stops the animation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Views
{
    /// <summary>
    /// Interaction logic for AppLogo.xaml
    /// </summary>
    internal sealed partial class AppLogo : UserControl
    {
        public AppLogo()
        {
            InitializeComponent();
            Loaded += (_, __) => 
            {
                ((Storyboard)Resources["Appear"]).Begin(this);
                UpdateAnimationState();
            };

            Unloaded += (_, __) =>
            {
                StopAnimation();
            };
        }

        public static readonly DependencyProperty IsAnimatedProperty = DependencyProperty.Register
            (nameof(IsAnimated), typeof(bool), typeof(AppLogo), new PropertyMetadata(false,
                (sender, e) =>
                {
                    if (sender is AppLogo logo)
                    {
                        logo.UpdateAnimationState();
                    }
                }));

        public bool IsAnimated
        {
            get => (bool)GetValue(IsAnimatedProperty);
            set => SetValue(IsAnimatedProperty, value);
        }

        //managing animation state
        private Storyboard _storyboard;
        private void UpdateAnimationState()
        {
            // A change to IsAnimated before the control loads is ignored here; the Loaded handler
            // calls this method again and picks up the current value.
            if(!IsLoaded)
            {
                return;
            }

            if (IsAnimated && _storyboard is null)
            {
                _storyboard = (Storyboard)Resources["Lights"];
                // The second argument makes the storyboard controllable, which Stop(this) needs to
                // halt it.
                _storyboard.Begin(this, true);
            }
            else if(!IsAnimated)
            {
                StopAnimation();
            }
        }
        private void StopAnimation()
        {
            if(_storyboard is null)
            {
                return;
            }
            _storyboard.Stop(this);
            _storyboard = null;
        }
    }
}
