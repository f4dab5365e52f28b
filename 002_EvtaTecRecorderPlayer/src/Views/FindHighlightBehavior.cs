/*
 * Attached properties for a TextBlock that rebuild its inlines whenever the highlight or the
 * source text changes. The text is split into plain runs and match runs whose colours come from
 * resource references, so a theme swap recolours them. The current match gets its own background
 * and foreground.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using EvtaTec.RecorderPlayer.ViewModels;

namespace EvtaTec.RecorderPlayer.Views
{
    public static class FindHighlightBehavior
    {
        public static readonly DependencyProperty HighlightProperty =
            DependencyProperty.RegisterAttached("Highlight", typeof(LineFindHighlight),
                typeof(FindHighlightBehavior), new PropertyMetadata(null, OnAnyChanged));

        public static readonly DependencyProperty SourceTextProperty =
            DependencyProperty.RegisterAttached("SourceText", typeof(string),
                typeof(FindHighlightBehavior), new PropertyMetadata(null, OnAnyChanged));

        public static LineFindHighlight GetHighlight(DependencyObject obj)
        {
            return (LineFindHighlight)obj.GetValue(HighlightProperty);
        }

        public static void SetHighlight(DependencyObject obj, LineFindHighlight value)
        {
            obj.SetValue(HighlightProperty, value);
        }

        public static string GetSourceText(DependencyObject obj)
        {
            return (string)obj.GetValue(SourceTextProperty);
        }

        public static void SetSourceText(DependencyObject obj, string value)
        {
            obj.SetValue(SourceTextProperty, value);
        }

        /// <summary>
        /// Both properties share this callback. It reads Highlight from the element rather than
        /// from e, so a SourceText change also rebuilds with the highlight already set. Elements
        /// other than TextBlock are ignored.
        /// </summary>
        private static void OnAnyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock)
            {
                Rebuild(textBlock, (LineFindHighlight)textBlock.GetValue(HighlightProperty));
            }
        }

        private static void Rebuild(TextBlock textBlock, LineFindHighlight highlight)
        {
            // The attached SourceText wins, then the line view model's Text, then the block's own
            // Text, and finally an empty string.
            string source = (string)textBlock.GetValue(SourceTextProperty)
                ?? (textBlock.DataContext as TranscriptLineViewModel)?.Text
                ?? textBlock.Text ?? "";

            InlineCollection inlines = textBlock.Inlines;
            // Clearing first makes each rebuild replace the previous runs instead of appending to
            // them.
            inlines.Clear();

            if (highlight?.Ranges == null || highlight.Ranges.Count == 0)
            {
                inlines.Add(new Run(source));
                return;
            }

            // cursor is where the last emitted text ends, so ranges must come sorted and must not
            // overlap. For example, with "abcdef" and ranges (1,2) then (2,3), the first range
            // emits "a" and "bc" and moves cursor to 3. The second range starts at 2, before the
            // cursor, so it is skipped, and the tail "def" is added plain.
            int cursor = 0;
            for (int i = 0; i < highlight.Ranges.Count; i++)
            {
                var r = highlight.Ranges[i];
                if (r.Start < cursor || r.Start > source.Length)
                {
                    continue; // defensive against stale or malformed ranges
                }

                int start = r.Start;
                int length = r.Length;
                // A range that runs past the end is clipped, so start 4 and length 5 on six
                // characters become length 2.
                if (start + length > source.Length)
                {
                    length = source.Length - start;
                }

                if (length <= 0)
                {
                    continue;
                }

                if (start > cursor)
                {
                    inlines.Add(new Run(source.Substring(cursor, start - cursor)));
                }

                var run = new Run(source.Substring(start, length));
                // CurrentIndex is compared with the position in Ranges, and that position still
                // counts any ranges that were skipped.
                if (i == highlight.CurrentIndex)
                {
                    run.SetResourceReference(TextElement.BackgroundProperty, "Mica.FindCurrent");
                    run.SetResourceReference(TextElement.ForegroundProperty, "Mica.FindCurrentText");
                }
                else
                {
                    run.SetResourceReference(TextElement.BackgroundProperty, "Mica.FindMatch");
                }

                inlines.Add(run);
                cursor = start + length;
            }

            // Whatever text follows the last match is added as one plain run.
            if (cursor < source.Length)
            {
                inlines.Add(new Run(source.Substring(cursor)));
            }
        }
    }
}
