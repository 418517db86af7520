/*
 * Lays out the letter section of the exported PDF with QuestPDF. ComposeLetter stacks a heading, a
 * row, a thin rule, the letter body, a shaded bordered block, another text block and a row into
 * one column, each spaced by top padding. The small scope classes hold text that their Compose
 * methods write as one styled span, so those methods can be passed where QuestPDF takes a text
 * callback.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using MileTo.Application;

namespace MileTo.Infrastructure;

public sealed partial class QuestPdfProjectExporter : IPdfProjectExporter
{
    private sealed partial class fq
    {
        internal void ComposeLetter(ColumnDescriptor col)
        {
            bok.bnx.bht(col, letterTitle, "Formalización de entrega y términos generales de la propuesta");
            col.Item().PaddingTop(10).Row(bok.bnx.bhv);
            col.Item().PaddingTop(8).LineHorizontal(0.5f).LineColor(CLine);
            col.Item().PaddingTop(10).Text(ComposeLetterText);
            // Background, border and padding are applied before Column, so they wrap the whole
            // block.
            col.Item().PaddingTop(12)
                .Background(bok.bnx.CHead)
                .Border(1)
                .BorderColor(CLine)
                .Padding(10)
                .Column(bok.bnx.ComposeProposalSynthesis);
            col.Item().PaddingTop(10).Text(er.bau.bcm);
            col.Item().PaddingTop(12).Row(bok.bnx.ComposeSignatureRow);
        }

        internal void ComposeLetterText(TextDescriptor t)
        {
            // letterText is written as a single span at 9 points with 1.5 line height.
            t.Span(letterText).FontSize(9).FontColor(CText).LineHeight(1.5f);
        }
    }

    private sealed class ContactScope
    {
        public string contact;
        public et owner;

        internal void ComposeContact(TextDescriptor t)
        {
            t.Span(contact).FontSize(7).FontColor(CMuted);
        }
    }

    private sealed class SectionTitleScope
    {
        public string secText;
        public ContactScope contactScope;

        internal void ComposeSectionTitle(TextDescriptor t)
        {
            // The color is read through contactScope.owner, so both must be set before this runs,
            // or it throws a NullReferenceException.
            t.Span(secText).FontSize(7.5f).Bold().FontColor(contactScope.owner.CBlue);
        }
    }

    private struct TableScope
    {
        public TableDescriptor table;
    }
}
