/*
 * Shows a consent notice built from a fixed list of headed paragraphs and reports the user's
 * choice through two events. The constructor turns each Sections entry into a wrapping TextBlock
 * whose heading run is semibold in the Ink brush and followed by the body text, and it appends
 * these to the Body panel in list order. The Accept and Decline handlers only raise Accepted or
 * Declined, so any response to the choice is left to subscribers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Valritor.Analyzer.Views
{
    public partial class PrivacyView : UserControl
    {
        /// <summary>
        /// Entries appear in this order, and each heading gets a trailing space so it runs straight
        /// into its body text.
        /// </summary>
        private static readonly (string Head, string Body)[] Sections =
        [
            ("Who.", "The staff of the server that gave you this PIN runs this check and decides what happens with the results."),
            ("What the scan reads.", "Programs run recently and when (Prefetch, BAM, UserAssist); the state of Windows services and protections; the Minecraft process, its mods, loaded files and its memory (read-only, to find injected cheats); the names and IDs of Minecraft and Discord accounts saved on this PC; recently deleted files (Recycle Bin, file journal); Windows event logs; settings files of mouse software; programs and mods in common folders, checked on this PC for known cheat signatures (only names, hashes and matches are sent, never the files); cheat websites in the Windows DNS cache."),
            ("What it does not read.", "Your documents, photos, passwords, login tokens, emails, messages or full browser history. Nothing on your PC is changed or deleted."),
            ("Why.", "To check for cheats and for attempts to hide them, so the server stays fair for everyone."),
            ("Who sees it.", "Only the server's staff. Suspicious files are checked by hash only; the files themselves are never uploaded."),
            ("How long.", "Results are deleted 90 days after the check or the appeal is closed."),
            ("Your rights.", "You can ask to see or delete your data through the server's support. If you are under 14, a parent or guardian must agree first."),
            ("If you decline.", "The scan does not start and staff is notified. The server's rules decide what happens next."),
        ];

        /// <summary>
        /// Neither event carries data; which of the two fires is the whole answer.
        /// </summary>
        public event Action? Accepted;
        public event Action? Declined;

        public PrivacyView()
        {
            InitializeComponent();
            foreach (var (head, body) in Sections)
            {
                // The 9-unit bottom margin separates paragraphs, and the fixed LineHeight keeps
                // wrapped lines evenly spaced.
                var p = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 9), LineHeight = 20 };
                // FindResource throws if "Ink" cannot be resolved from this control, so the
                // resource must be reachable here, after InitializeComponent.
                p.Inlines.Add(new Run(head + " ") { FontWeight = FontWeights.SemiBold, Foreground = (System.Windows.Media.Brush)FindResource("Ink") });
                p.Inlines.Add(new Run(body));
                Body.Children.Add(p);
            }
        }

        /// <summary>
        /// The null-conditional invoke means a click with no subscriber does nothing.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e) => Accepted?.Invoke();
        private void Decline_Click(object sender, RoutedEventArgs e) => Declined?.Invoke();
    }
}
