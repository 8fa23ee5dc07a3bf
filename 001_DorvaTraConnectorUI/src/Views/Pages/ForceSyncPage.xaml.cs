/*
 * Binds to the main view model on Loaded and selects the first company when none is selected. It
 * keeps the read-only log box scrolled to the newest text until the user scrolls up. The three log
 * handlers share one flag: ScrollChanged sets it from the scroll position, TextChanged reads it,
 * and an empty log resets it. The mouse wheel is routed by hand to the TextBox's internal
 * ScrollViewer.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorvaTra.Connector.UI.Views.Pages
{
    public partial class ForceSyncPage : UserControl
    {
        /// <summary>
        /// True means each text change scrolls to the end. The page starts in this mode.
        /// </summary>
        private bool _followTail = true;

        public ForceSyncPage()
        {
            InitializeComponent();
        }
        
        private void SyncLogBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            // Un vrai clear revient vide : on retombe sur le mode tail.
            if (tb.Text.Length == 0)
            {
                _followTail = true;
                return;
            }

            // En mode tail on suit le fond. Sinon on laisse la position
            // courante intacte (le scroll restera tel que l'utilisateur l'a laissé).
            if (_followTail)
                tb.ScrollToEnd();
        }

        // Suit la position d'arrivée : si l'utilisateur est revenu en bas
        // (ou que la barre atteint son offset max), on repasse en tail
        // pour les prochains messages. Les changements d'ExtentHeight
        // issus d'un append sont filtrés ici.
        private void SyncLogBox_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // A height change means text was appended. Before the scroll to the end, that would
            // look like "not at bottom" and turn tail mode off, so only scrolls with an unchanged
            // extent decide the mode.
            if (e.ExtentHeightChange != 0)
                return;

            // One pixel of tolerance for rounding. For example, offset 400, viewport 200 and
            // extent 600.5 give 600 ≥ 599.5, so the box counts as at the bottom.
            bool wasAtBottom = (e.VerticalOffset + e.ViewportHeight) >= (e.ExtentHeight - 1);
            _followTail = wasAtBottom;
        }

        // Sans IsReadOnly ni Focus, la roulette ne pilote pas le TextBox.
        // On attrape PreviewMouseWheel et on scrolle le ScrollViewer
        // (composant interne du TextBox multiline).
        private void SyncLogBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not TextBox tb)
                return;

            var sv = FindScrollViewer(tb);
            if (sv == null)
                return;

            // One standard wheel notch (Delta 120) moves 40 pixels; a positive delta scrolls up.
            sv.ScrollToVerticalOffset(sv.VerticalOffset - e.Delta / 3d);
            // Marked handled so the TextBox doesn't process the same wheel event again.
            e.Handled = true;
        }

        /// <summary>
        /// A depth-first search of the visual tree that returns the first ScrollViewer, the root
        /// included, or null when there is none, as before the template is applied.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject root)
        {
            if (root is ScrollViewer sv)
                return sv;

            int n = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < n; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var found = FindScrollViewer(child);
                if (found != null)
                    return found;
            }

            return null;
        }
   }
}
