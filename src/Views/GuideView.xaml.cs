/*
 * Displays a markdown guide as a FlowDocument. The file is read from one of two docs folders
 * relative to the application base directory and turned into blocks by a small line-based parser.
 * The finish button is enabled only once the view has been scrolled to within 4 pixels of the end.
 * The static Make helpers create styled paragraphs and pass their text to AppendInlines, which
 * handles bold and code spans. Clicking finish invokes the callback supplied by the creator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ProjectFlow.Agent.Views;

public partial class GuideView : UserControl
{
    private readonly string _fileName;
    private readonly Action _onFinished;

    public GuideView(string fileName, Action onFinished)
    {
        InitializeComponent();
        _fileName = fileName;
        _onFinished = onFinished;
        // Bottom is checked once after loading so a short guide can enable Concluir without
        // scrolling; the layout is updated first so the extent covers the new content. Later
        // extent changes raise ScrollChanged, which repeats the check.
        Loaded += (_, _) =>
        {
            LoadContent();
            GuideRichTextBox.UpdateLayout();
            CheckScrolledToBottom();
        };
    }

    private void LoadContent()
    {
        // Procura o guia em docs/ ao lado da instalacao e, em dev, em docs/ na pasta do solution.
        // Tenta os dois caminhos antes de desistir.
        var candidate = Path.Combine(AppContext.BaseDirectory, "..", "docs", _fileName);
        // This fallback climbs six levels from the base directory and expects the file in the docs
        // folder there.
        var alternate = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "..", "docs", _fileName);
        // The installed location wins when both files exist. When neither exists, a single message
        // paragraph becomes the content, and the post-load check can then enable finishing because
        // the text is short.
        var path = File.Exists(candidate) ? candidate : File.Exists(alternate) ? alternate : null;
        // Clearing first means a second Loaded replaces the content instead of appending a
        // duplicate guide.
        GuideDocument.Blocks.Clear();

        if (path is null)
        {
            GuideDocument.Blocks.Add(new Paragraph(new Run($"Não foi possível localizar o guia ({_fileName}) nesta instalação.")));
            return;
        }

        var markdown = File.ReadAllText(Path.GetFullPath(path));
        foreach (var block in ParseMarkdown(markdown))
            GuideDocument.Blocks.Add(block);
    }

    /// <summary>
    /// Parser de markdown minimalista cobrindo titulos (#, ##, ###), paragrafos, listas (- e 1.), citacoes (&gt;),
    /// tabelas (linhas com | que nao sejam a linha de alinhamento |---|) e formatacao inline (**negrito** e `codigo`).
    /// </summary>
    private static IEnumerable<Block> ParseMarkdown(string markdown)
    {
        // Lines are split on LF only, so CRLF is normalized first and no carriage return is left
        // on any line.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var blocks = new List<Block>();
        // currentList holds the list being built. FlushList appends it to blocks and resets it.
        // Every non-list line flushes first, so items are grouped only when they are consecutive.
        List? currentList = null;

        void FlushList()
        {
            if (currentList is not null)
                blocks.Add(currentList);
            currentList = null;
        }

        // This records the kind of currentList, so switching between "- " and numbered items
        // starts a new list.
        var inOrderedList = false;

        foreach (var rawLine in lines)
        {
            // Only trailing whitespace is removed. An indented "  - item" therefore matches no
            // prefix and becomes a plain paragraph.
            var line = rawLine.TrimEnd();

            if (string.IsNullOrWhiteSpace(line))
            {
                FlushList();
                continue;
            }

            // A horizontal rule produces no block; its only effect is ending the open list.
            if (line == "---")
            {
                FlushList();
                continue;
            }

            // Headings need a space after the hashes, so "#Title" falls through to a plain
            // paragraph. The font sizes are 15, 18 and 22 for three, two and one hashes.
            if (line.StartsWith("### "))
            {
                FlushList();
                blocks.Add(MakeHeading(line[4..], 15));
                continue;
            }

            if (line.StartsWith("## "))
            {
                FlushList();
                blocks.Add(MakeHeading(line[3..], 18));
                continue;
            }

            if (line.StartsWith("# "))
            {
                FlushList();
                blocks.Add(MakeHeading(line[2..], 22));
                continue;
            }

            // Each quote line becomes its own italic paragraph, and consecutive quote lines are
            // not merged.
            if (line.StartsWith("> "))
            {
                FlushList();
                blocks.Add(MakeQuote(line[2..]));
                continue;
            }

            if (line.StartsWith("- "))
            {
                if (currentList is null || inOrderedList)
                {
                    FlushList();
                    currentList = new List { MarkerStyle = TextMarkerStyle.Disc };
                    inOrderedList = false;
                }

                currentList.ListItems.Add(new ListItem(MakeParagraph(line[2..])));
                continue;
            }

            // "12. Run setup" yields "Run setup". The written number is dropped, and the Decimal
            // marker numbers each new list from 1.
            var orderedMatch = Regex.Match(line, @"^\d+\.\s+(.*)$");
            if (orderedMatch.Success)
            {
                if (currentList is null || !inOrderedList)
                {
                    FlushList();
                    currentList = new List { MarkerStyle = TextMarkerStyle.Decimal };
                    inOrderedList = true;
                }

                currentList.ListItems.Add(new ListItem(MakeParagraph(orderedMatch.Groups[1].Value)));
                continue;
            }

            if (line.StartsWith("|"))
            {
                FlushList();

                // Alignment rows such as "|---|:--:|" contain only pipes, dashes, colons and
                // whitespace, and they are skipped.
                if (Regex.IsMatch(line, @"^\|[\s\-:|]+\|$"))
                    continue;

                // Only the outer pipes are trimmed. "| A | B |" becomes the single paragraph "A
                // |   B".
                var cells = line.Trim('|').Split('|').Select(c => c.Trim());
                blocks.Add(MakeParagraph(string.Join("   |   ", cells)));
                continue;
            }

            // Every other line becomes its own paragraph, and consecutive text lines are not
            // joined.
            FlushList();
            blocks.Add(MakeParagraph(line));
        }

        FlushList();
        return blocks;
    }

    private static Paragraph MakeHeading(string text, double size)
    {
        var paragraph = new Paragraph { FontSize = size, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 8) };
        AppendInlines(paragraph.Inlines, text);
        return paragraph;
    }

    private static Paragraph MakeQuote(string text)
    {
        var paragraph = new Paragraph { FontStyle = FontStyles.Italic, Margin = new Thickness(16, 0, 0, 8) };
        AppendInlines(paragraph.Inlines, text);
        return paragraph;
    }

    private static Paragraph MakeParagraph(string text)
    {
        var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 8) };
        AppendInlines(paragraph.Inlines, text);
        return paragraph;
    }

    private static void AppendInlines(InlineCollection inlines, string text)
    {
        // The capture group makes Regex.Split keep the matched spans. "Use **Salvar** now" splits
        // into "Use ", "**Salvar**" and " now". Empty parts appear when a match sits at either
        // end, and they are skipped. Unpaired markers stay as literal text.
        foreach (var part in Regex.Split(text, @"(\*\*.+?\*\*|`.+?`)"))
        {
            if (part.Length == 0) continue;

            // The length check keeps a bare "**" as plain text, because it both starts and ends
            // with the marker.
            if (part.StartsWith("**") && part.EndsWith("**") && part.Length >= 4)
            {
                inlines.Add(new Run(part[2..^2]) { FontWeight = FontWeights.Bold });
            }
            else if (part.StartsWith('`') && part.EndsWith('`') && part.Length >= 2)
            {
                inlines.Add(new Run(part[1..^1]) { FontFamily = new FontFamily("Consolas") });
            }
            else
            {
                inlines.Add(new Run(part));
            }
        }
    }

    private void GuideRichTextBox_ScrollChanged(object sender, ScrollChangedEventArgs e) => CheckScrolledToBottom();

    private void CheckScrolledToBottom()
    {
        // The 4-pixel tolerance absorbs rounding at the end of the scroll range. Nothing here
        // turns the button off again.
        if (GuideRichTextBox.VerticalOffset + GuideRichTextBox.ViewportHeight >= GuideRichTextBox.ExtentHeight - 4)
        {
            FinishButton.IsEnabled = true;
            ScrollHintText.Visibility = Visibility.Collapsed;
        }
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e) => _onFinished();
}
