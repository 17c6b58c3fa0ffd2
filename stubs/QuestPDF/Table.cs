// Stand-in for QuestPDF: tables with relative/constant columns, column spans, whole rows and a header repeated on each page.
namespace QuestPDF.Infrastructure
{
    public interface ITableCellContainer : IContainer { }

    internal sealed class TableCell : Container, ITableCellContainer
    {
        public int Span = 1;
    }

    internal sealed class TableElement : Element
    {
        public readonly List<(bool Constant, float Size)> Columns = new();
        public readonly List<TableCell> HeaderCells = new(), Cells = new();

        // Places cells left to right, starting a new row when the next cell's span does not fit.
        private List<List<(TableCell Cell, int Column)>> Rows(List<TableCell> cells)
        {
            var rows = new List<List<(TableCell, int)>>();
            var column = Columns.Count;
            foreach (var cell in cells)
            {
                // Cells go only in the order they are added, and a cell never fills a gap left in
                // an earlier row. This stub has no RowSpan, Row or Column settings, which
                // QuestPDF's table cells offer.
                if (column + cell.Span > Columns.Count)
                {
                    rows.Add(new());
                    column = 0;
                }
                rows[^1].Add((cell, column));
                column += cell.Span;
            }
            return rows;
        }

        private static float CellWidth(float[] widths, TableCell cell, int column) =>
            widths.Skip(column).Take(cell.Span).Sum();

        private static float RowHeight(LayoutContext ctx, float[] widths, List<(TableCell Cell, int Column)> row) =>
            row.Max(c => c.Cell.Height(ctx, CellWidth(widths, c.Cell, c.Column)));

        private static void DrawRow(LayoutContext ctx, float[] widths, List<(TableCell Cell, int Column)> row, float x, float y, float height)
        {
            foreach (var (cell, column) in row)
                cell.Draw(ctx, x + widths.Take(column).Sum(), y, CellWidth(widths, cell, column), height);
        }

        public override float Height(LayoutContext ctx, float width)
        {
            var widths = Widths.Share(Columns, width);
            return Rows(HeaderCells).Concat(Rows(Cells)).Sum(r => RowHeight(ctx, widths, r));
        }

        // Draws the rows one under another and returns the height they took.
        private static float DrawRows(LayoutContext ctx, float[] widths, IEnumerable<List<(TableCell Cell, int Column)>> rows, float x, float y)
        {
            var top = y;
            foreach (var row in rows)
            {
                var h = RowHeight(ctx, widths, row);
                DrawRow(ctx, widths, row, x, y, h);
                y += h;
            }
            return y - top;
        }

        public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        {
            var widths = Widths.Share(Columns, width);
            DrawRows(ctx, widths, Rows(HeaderCells).Concat(Rows(Cells)), x, y);
        }

        public override void Flow(LayoutContext ctx, float x, float width)
        {
            var widths = Widths.Share(Columns, width);
            var header = Rows(HeaderCells);
            var headerHeight = header.Sum(r => RowHeight(ctx, widths, r));
            var rows = Rows(Cells);

            void DrawHeader() => ctx.Y += DrawRows(ctx, widths, header, x, ctx.Y);

            // The header goes down only together with the first row, so it is never left alone at a page bottom.
            var firstHeight = headerHeight + (rows.Count > 0 ? RowHeight(ctx, widths, rows[0]) : 0);
            if (ctx.Y + firstHeight > ctx.Bottom && ctx.Y > ctx.Top) ctx.NewPage();
            DrawHeader();

            foreach (var row in rows)
            {
                var h = RowHeight(ctx, widths, row);
                // A row is never split across pages: one taller than the space on a fresh page
                // below the header is drawn whole past the bottom, unlike QuestPDF, which can
                // carry a cell's content on to the next page.
                if (ctx.Y + h > ctx.Bottom && ctx.Y > ctx.Top + headerHeight)
                {
                    ctx.NewPage();
                    DrawHeader();
                }
                DrawRow(ctx, widths, row, x, ctx.Y, h);
                ctx.Y += h;
            }
        }
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Infrastructure;

    public sealed class TableDescriptor
    {
        internal readonly TableElement Element = new();

        public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
            handler(new TableColumnsDefinitionDescriptor(Element));

        public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Element.HeaderCells));

        public ITableCellContainer Cell() => new TableCellDescriptor(Element.Cells).Cell();
    }

    public sealed class TableColumnsDefinitionDescriptor
    {
        private readonly TableElement _table;

        internal TableColumnsDefinitionDescriptor(TableElement table) => _table = table;

        public void RelativeColumn(float size) => _table.Columns.Add((false, size));
        public void ConstantColumn(float size) => _table.Columns.Add((true, size));
    }

    public sealed class TableCellDescriptor
    {
        private readonly List<TableCell> _cells;

        internal TableCellDescriptor(List<TableCell> cells) => _cells = cells;

        public ITableCellContainer Cell()
        {
            var cell = new TableCell();
            _cells.Add(cell);
            return cell;
        }
    }

    public static class TableCellExtensions
    {
        /// <summary>
        /// Takes an int and returns the plain container, unlike QuestPDF's ColumnSpan, which takes
        /// a uint and returns the table cell container so further cell settings can be chained.
        /// </summary>
        public static IContainer ColumnSpan(this ITableCellContainer cell, int span)
        {
            ((TableCell)cell).Span = span;
            return cell;
        }
    }
}
