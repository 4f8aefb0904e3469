/*
 * Turns a small markup string into WPF content through two attached properties. Setting Source on
 * a TextBlock splits the text at each {lb} marker and rebuilds the block's Inlines, with a
 * LineBreak between pieces. GetInlines handles each piece, turning every {url ...}text{/url} span
 * into a Hyperlink and the text around it into Runs. A link whose tag holds command is bound to a
 * command built from the link's DataContext; one holding href starts a process on its target.
 * Setting ToolTip on an Image only splits at {lb} and joins the pieces with newlines.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using Topics.Radical.Windows.CommandBuilders;
using Topics.Radical.ComponentModel.Windows.Input;
using Topics.Radical.Windows.Input;

namespace VELNORA.Desktop.Behaviors
{
    public static class InlinesBuilder
    {
        /// <summary>
        /// Attached to TextBlocks; every change reruns OnSourceChanged, which throws away the
        /// previous inlines.
        /// </summary>
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.RegisterAttached("Source", typeof(string), typeof(InlinesBuilder),
            new FrameworkPropertyMetadata(null, OnSourceChanged));

        public static string GetSource(TextBlock owner)
        {
            return (string)owner.GetValue(SourceProperty);
        }

        public static void SetSource(TextBlock owner, string value)
        {
            owner.SetValue(SourceProperty, value);
        }

        /// <summary>
        /// Attached to Images; the value is only split at {lb} breaks, never parsed for links.
        /// </summary>
        public static readonly DependencyProperty ToolTipProperty =
            DependencyProperty.RegisterAttached("ToolTip", typeof(string), typeof(InlinesBuilder),
            new FrameworkPropertyMetadata(null, OnToolTipChanged));

        public static string GetToolTip(Image owner)
        {
            return (string)owner.GetValue(ToolTipProperty);
        }

        public static void SetToolTip(Image owner, string value)
        {
            owner.SetValue(ToolTipProperty, value);
        }

        /// <summary>
        /// Walks one line left to right, keeping in cache the part not yet consumed, and returns
        /// Runs and Hyperlinks in text order. Each opening tag needs its own } and a later {/url}.
        /// Example: "See {url href=notes.txt}Notes{/url} now" yields Run "See ", a Hyperlink
        /// showing "Notes" that starts notes.txt, and Run " now".
        /// </summary>
        private static IEnumerable<Inline> GetInlines(string line)
        {
            var mem = new List<Inline>();

            var cache = line;
            int index = line.IndexOf("{url", 0, StringComparison.OrdinalIgnoreCase);

            // No tag at all: the whole line becomes a single Run.
            if (index < 0)
            {
                return new Run[] { new Run(line) };
            }

            while (index >= 0)
            {
                // Text before the tag becomes a Run, and cache is trimmed so the tag sits at
                // position 0, which every index below relies on.
                if (index > 0)
                {
                    // Add starting part as Run
                    string str = cache.Substring(0, index);
                    mem.Add(new Run(str));
                    // cut off the used part
                    cache = cache.Substring(index);
                }

                int ctrlClose = cache.IndexOf("}"); // from pos 0 to ctrlClose position is the link properties of {url properh href="..."}
                int ctrlUrlClose = cache.IndexOf("{/url}", 0, StringComparison.OrdinalIgnoreCase);

                // The link text lies between the tag's } and {/url}; for "{url
                // href=notes.txt}Notes{/url}", ctrlClose is 19 and ctrlUrlClose is 25, so a length
                // of 5 gives "Notes".
                var length = ctrlUrlClose - ctrlClose - 1;
                string linkText = cache.Substring(ctrlClose + 1, length);
                // ctrlClose is a known index in cache and ctrlUrlClose is a known index in cache
                Hyperlink hl = new Hyperlink(new Run(linkText));

                // Both keywords are searched only within the first ctrlClose characters, that is
                // inside the opening tag, so words in the link text are not read as attributes;
                // when both appear, command wins.
                int cmdIndex = cache.IndexOf("command", 0, ctrlClose, StringComparison.OrdinalIgnoreCase);
                int hrefIndex = cache.IndexOf("href", 0, ctrlClose, StringComparison.OrdinalIgnoreCase);

                if (cmdIndex > -1)
                {
                    // Skips the seven letters of "command" plus one separator; for "{url
                    // command=Open}" start is 13 and commandPath is "Open", everything up to the
                    // tag's }.
                    int start = cmdIndex + 8;
                    string commandPath = cache.Substring(start, ctrlClose - start);

                    // A null context clears Command; when the builder cannot create or resolve a
                    // command for the path, Command is left as it was.
                    Action<Hyperlink> handleCommandCreation = (lnk) =>
                    {
                        if (lnk.DataContext != null)
                        {
                            var path = new PropertyPath(commandPath);
                            DelegateCommandBuilder cb = new DelegateCommandBuilder();

                            CommandData data;
                            if (cb.CanCreateCommand(path, lnk) && cb.TryGenerateCommandData(path, lnk.DataContext, out data))
                            {
                                IDelegateCommand cmd = cb.CreateCommand(data);
                                lnk.Command = cmd;
                            }
                        }
                        else
                        {
                            lnk.Command = null;
                        }
                    };

                    // The new Hyperlink is not yet in any tree, so it gains an inherited
                    // DataContext only later; this handler builds the command then and again on
                    // every later context change.
                    hl.DataContextChanged += (s, e) => handleCommandCreation(hl);
                    handleCommandCreation(hl);
                }
                else if (hrefIndex > -1)
                {
                    // Skips "href" plus one separator; the target is the rest of the opening tag,
                    // e.g. "notes.txt".
                    int start = hrefIndex + 5;
                    string uri = cache.Substring(start, ctrlClose - start);

                    hl.Command = DelegateCommand.Create()
                        .OnExecute((o) => Process.Start(uri));
                }

                // A tag with neither keyword still yields a Hyperlink, only without a Command.
                mem.Add(hl);

                // Drops everything through the } that closes {/url}, leaving only the text after
                // the link.
                cache = cache.Substring(cache.IndexOf("}", ctrlUrlClose) + 1);

                if (cache == string.Empty)
                    break;

                // Case-insensitive, as the first search, so a later "{URL" is a link too.
                int newIdx = cache.IndexOf("{url", StringComparison.OrdinalIgnoreCase);
                if(newIdx >= 0)
                {
                    // The next pass turns the text before this position into a Run, or adds
                    // nothing when two links are adjacent and the index is 0.
                    index = newIdx;
                }
                else
                {
                    // No further tag: the remaining text becomes the final Run and the loop ends.
                    index = -1;
                    mem.Add(new Run(cache));
                    cache = string.Empty;
                }
                
            }

            return mem;
        }

        // While TextBlock has Inlines property, IAddChild interface isn't implemented so we
        // can't bind to Inlines directly
        private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only TextBlocks are supported; the cast throws for any other target.
            var owner = (TextBlock)d;
            var source = (string)e.NewValue;

            // A null or empty Source empties both Inlines and Text.
            if (string.IsNullOrEmpty(source))
            {
                owner.Inlines.Clear();
                owner.Text = String.Empty;
                return;
            }

            owner.Inlines.Clear();

            // Split lines
            string[] lines = source.Split(new string[] { "{lb}" }, StringSplitOptions.RemoveEmptyEntries);
            // Empty pieces are dropped, so "A{lb}{lb}B" gives lines A and B with one LineBreak
            // between them.
            var lastLine = lines.LastOrDefault();

            foreach (var line in lines)
            {
                owner.Inlines.AddRange(GetInlines(line));

                // Compares by reference, so an earlier line equal to the last one still gets its break.
                if (!ReferenceEquals(line, lastLine))
                {
                    owner.Inlines.Add(new LineBreak());
                }
            }
        }

        private static void OnToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var owner = (System.Windows.Controls.Image)d;
            var source = (string)e.NewValue;

            if (String.IsNullOrEmpty(source))
            {
                owner.ToolTip = String.Empty;
                return;
            }

            // Same splitting as Source: "A{lb}B" becomes "A" and "B" joined by
            // Environment.NewLine, and {url} tags are left as plain text.
            var lines = source.Split(new string[] { "{lb}" }, StringSplitOptions.RemoveEmptyEntries);
            var lastLine = lines.LastOrDefault();

            var builder = new StringBuilder();
            foreach (var line in lines)
            {
                builder.Append(line);
                // Compares by reference, so a line repeated earlier with the same text as the last
                // line still gets its newline.
                if (!ReferenceEquals(line, lastLine))
                {
                    builder.Append(Environment.NewLine);
                }
            }

            owner.ToolTip = builder.ToString();
        }

    }
}
