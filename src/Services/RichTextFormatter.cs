/*
 * Builds WPF inline runs for question and explanation text. QuestionInlines merges the keyword
 * lists and then scans the text left to right, bolding and coloring each keyword match.
 * ExplainInlines keeps the line breaks and bolds bracketed 【…】 segments in an accent brush.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace TheoryDesktop.Services
{
    /// <summary>题干与解析的着色：题干按关键词着色，解析保留换行并突出【…】</summary>
    public static class RichTextFormatter
    {
        private static readonly char[] Separators = { ',', '，', '、', ';', '；', '|', ' ', '\n' };

        /// <summary>第一组关键词用 assureBrush（需考核），其余用 basicBrush（可展开），长词优先</summary>
        public static List<Inline> QuestionInlines(string text, Brush assureBrush, Brush basicBrush, params string[] keywordSources)
        {
            var keywords = new List<(string Word, Brush Brush)>();
            // A word seen in an earlier list keeps its first brush, so a word found in both the
            // first and a later list uses assureBrush.
            for (int i = 0; i < keywordSources.Length; i++)
                foreach (var word in (keywordSources[i] ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries))
                    if (!keywords.Any(k => k.Word == word)) keywords.Add((word, i == 0 ? assureBrush : basicBrush));
            // Sorting longest first lets a longer word win where a shorter one is its prefix: with
            // 红灯 and 红, the text 红灯亮 yields a bold 红灯 followed by a plain 亮.
            keywords = keywords.OrderByDescending(k => k.Word.Length).ToList();

            var inlines = new List<Inline>();
            text = text ?? "";
            int plainStart = 0;
            for (int pos = 0; pos < text.Length;)
            {
                var match = keywords.FirstOrDefault(k => string.CompareOrdinal(text, pos, k.Word, 0, k.Word.Length) == 0);
                // No keyword starts at this position, so the character stays in the pending plain
                // run.
                if (match.Word == null) { pos++; continue; }
                if (pos > plainStart) inlines.Add(new Run(text.Substring(plainStart, pos - plainStart)));
                inlines.Add(new Run(match.Word) { Foreground = match.Brush, FontWeight = FontWeights.Bold });
                pos += match.Word.Length;
                plainStart = pos;
            }
            if (plainStart < text.Length) inlines.Add(new Run(text.Substring(plainStart)));
            return inlines;
        }

        /// <summary>解析文本：按行拆分，【…】部分用 accent 着色</summary>
        public static List<Inline> ExplainInlines(string text, Brush accent)
        {
            var inlines = new List<Inline>();
            var lines = (text ?? "").Replace("\r\n", "\n").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Breaks go only between lines, so no leading or trailing break is added.
                if (i > 0) inlines.Add(new LineBreak());
                // The capturing group makes Regex.Split keep the bracketed pieces: 注意【要点】结束 splits
                // into 注意, 【要点】 and 结束, and empty pieces at the edges are skipped below.
                foreach (var part in Regex.Split(lines[i], "(【[^】]*】)"))
                {
                    if (part.Length == 0) continue;
                    inlines.Add(part.StartsWith("【") && part.EndsWith("】")
                        ? new Run(part) { Foreground = accent, FontWeight = FontWeights.Bold }
                        : new Run(part));
                }
            }
            return inlines;
        }
    }
}
