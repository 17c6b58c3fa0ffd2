// Stand-in for QuestPDF: the element tree (measure/draw), containers, column, row, line, image and the fluent calls.
using PdfSharpCore.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Infrastructure
{
    public interface IContainer { }

    // Every fluent call builds an element. Height measures it for a width, Draw paints it in a box,
    // and Flow places it at the page cursor, breaking pages where the element allows it.
    internal abstract class Element
    {
        public abstract float Height(LayoutContext ctx, float width);
        public abstract void Draw(LayoutContext ctx, float x, float y, float width, float height);
        public virtual float NaturalWidth(LayoutContext ctx, float width) => width;

        public virtual void Flow(LayoutContext ctx, float x, float width) => FlowWhole(ctx, x, width);

        protected void FlowWhole(LayoutContext ctx, float x, float width)
        {
            var height = Height(ctx, width);
            Draw(ctx, x, ctx.Reserve(height), width, height);
        }
    }

    // A slot holding at most one child; padding, alignment and background wrap it.
    internal class Container : Element, IContainer
    {
        public Element? Child;

        /// <summary>
        /// Set replaces any child already in the slot, so a second fluent call on the same
        /// container silently drops the first. QuestPDF instead throws when a single-child
        /// container is given a second child.
        /// </summary>
        public T Set<T>(T child) where T : Element
        {
            Child = child;
            return child;
        }

        public override float Height(LayoutContext ctx, float width) => Child?.Height(ctx, width) ?? 0;
        public override float NaturalWidth(LayoutContext ctx, float width) => Child?.NaturalWidth(ctx, width) ?? 0;
        public override void Draw(LayoutContext ctx, float x, float y, float width, float height) => Child?.Draw(ctx, x, y, width, height);
        public override void Flow(LayoutContext ctx, float x, float width) => Child?.Flow(ctx, x, width);
    }

    internal sealed class PaddingElement(float left, float top, float right, float bottom) : Container
    {
        public override float Height(LayoutContext ctx, float width) => top + bottom + base.Height(ctx, width - left - right);
        public override float NaturalWidth(LayoutContext ctx, float width) => left + right + base.NaturalWidth(ctx, width - left - right);
        public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
            base.Draw(ctx, x + left, y + top, width - left - right, height - top - bottom);

        public override void Flow(LayoutContext ctx, float x, float width)
        {
            ctx.Y += top;
            base.Flow(ctx, x + left, width - left - right);
            ctx.Y += bottom;
        }
    }

    // Shrinks the child to its natural width and puts it at the right (position 1) or centre (0.5).
    internal sealed class AlignElement(float position) : Container
    {
        public override float Height(LayoutContext ctx, float width) => base.Height(ctx, base.NaturalWidth(ctx, width));
        public override float NaturalWidth(LayoutContext ctx, float width) => width;
        public override void Flow(LayoutContext ctx, float x, float width) => FlowWhole(ctx, x, width);

        public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        {
            var childWidth = base.NaturalWidth(ctx, width);
            base.Draw(ctx, x + (width - childWidth) * position, y, childWidth, height);
        }
    }

    internal sealed class BackgroundElement(string color) : Container
    {
        public override void Flow(LayoutContext ctx, float x, float width) => FlowWhole(ctx, x, width);

        public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        {
            ctx.G!.DrawRectangle(new XSolidBrush(LayoutContext.Color(color)), x, y, width, height);
            base.Draw(ctx, x, y, width, height);
        }
    }

    internal sealed class LineElement(float thickness) : Element
    {
        public override float Height(LayoutContext ctx, float width) => thickness;
        public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
            ctx.G!.DrawLine(new XPen(XColors.Black, thickness), x, y + thickness / 2, x + width, y + thickness / 2);
    }

    // Scaled to the width it gets, keeping the aspect ratio.
    internal sealed class ImageElement(byte[] bytes) : Element
    {
        private XImage? _image;
        private XImage Image => _image ??= XImage.FromStream(() => new MemoryStream(bytes));

        public override float Height(LayoutContext ctx, float width) => width * Image.PixelHeight / Image.PixelWidth;
        public override void Draw(LayoutContext ctx, float x, float y, float width, float height) =>
            ctx.G!.DrawImage(Image, x, y, width, Height(ctx, width));
    }

    internal sealed class ColumnElement : Element
    {
        public readonly List<Container> Items = new();
        public float Gap;

        public override float Height(LayoutContext ctx, float width) =>
            Items.Sum(i => i.Height(ctx, width)) + Gap * Math.Max(0, Items.Count - 1);

        public override float NaturalWidth(LayoutContext ctx, float width) =>
            Items.Count == 0 ? 0 : Items.Max(i => i.NaturalWidth(ctx, width));

        public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        {
            foreach (var item in Items)
            {
                var h = item.Height(ctx, width);
                item.Draw(ctx, x, y, width, h);
                y += h + Gap;
            }
        }

        public override void Flow(LayoutContext ctx, float x, float width)
        {
            for (var i = 0; i < Items.Count; i++)
            {
                if (i > 0) ctx.Y += Gap;
                Items[i].Flow(ctx, x, width);
            }
        }
    }

    // A row is kept whole: it is measured and drawn as one block.
    internal sealed class RowElement : Element
    {
        public readonly List<(bool Constant, float Size, Container Slot)> Items = new();

        public override float Height(LayoutContext ctx, float width)
        {
            var widths = Widths.Share(Items.Select(i => (i.Constant, i.Size)).ToList(), width);
            return Items.Select((item, i) => item.Slot.Height(ctx, widths[i])).DefaultIfEmpty(0).Max();
        }

        public override void Draw(LayoutContext ctx, float x, float y, float width, float height)
        {
            var widths = Widths.Share(Items.Select(i => (i.Constant, i.Size)).ToList(), width);
            for (var i = 0; i < Items.Count; i++)
            {
                Items[i].Slot.Draw(ctx, x, y, widths[i], height);
                x += widths[i];
            }
        }
    }

    internal static class Widths
    {
        // Constant widths are taken first; what is left is shared out in proportion to the relative sizes.
        public static float[] Share(List<(bool Constant, float Size)> defs, float width)
        {
            var rest = Math.Max(0, width - defs.Where(d => d.Constant).Sum(d => d.Size));
            var relative = defs.Where(d => !d.Constant).Sum(d => d.Size);
            return defs.Select(d => d.Constant ? d.Size : relative > 0 ? rest * d.Size / relative : 0).ToArray();
        }
    }
}

namespace QuestPDF.Fluent
{
    public sealed class ColumnDescriptor
    {
        internal readonly ColumnElement Element = new();

        public void Spacing(float value) => Element.Gap = value;

        public IContainer Item()
        {
            var item = new Container();
            Element.Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        internal readonly RowElement Element = new();

        /// <summary>
        /// In this stub RelativeItem takes no argument and every relative item weighs 1. QuestPDF's
        /// RelativeItem takes an optional size that defaults to 1.
        /// </summary>
        public IContainer RelativeItem() => Add(false, 1);
        public IContainer ConstantItem(float size) => Add(true, size);

        private IContainer Add(bool constant, float size)
        {
            var slot = new Container();
            Element.Items.Add((constant, size, slot));
            return slot;
        }
    }

    public static class ContainerExtensions
    {
        private static Container Slot(IContainer container) => (Container)container;

        public static IContainer Padding(this IContainer c, float value) => Slot(c).Set(new PaddingElement(value, value, value, value));
        public static IContainer PaddingLeft(this IContainer c, float value) => Slot(c).Set(new PaddingElement(value, 0, 0, 0));
        public static IContainer PaddingTop(this IContainer c, float value) => Slot(c).Set(new PaddingElement(0, value, 0, 0));
        public static IContainer AlignRight(this IContainer c) => Slot(c).Set(new AlignElement(1));
        public static IContainer AlignCenter(this IContainer c) => Slot(c).Set(new AlignElement(0.5f));
        public static IContainer Background(this IContainer c, string color) => Slot(c).Set(new BackgroundElement(color));
        public static void LineHorizontal(this IContainer c, float thickness) => Slot(c).Set(new LineElement(thickness));
        public static void Image(this IContainer c, byte[] bytes) => Slot(c).Set(new ImageElement(bytes));

        public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
        {
            var descriptor = new ColumnDescriptor();
            handler(descriptor);
            Slot(c).Set(descriptor.Element);
        }

        public static void Row(this IContainer c, Action<RowDescriptor> handler)
        {
            var descriptor = new RowDescriptor();
            handler(descriptor);
            Slot(c).Set(descriptor.Element);
        }

        public static void Table(this IContainer c, Action<TableDescriptor> handler)
        {
            var descriptor = new TableDescriptor();
            handler(descriptor);
            Slot(c).Set(descriptor.Element);
        }

        public static TextSpanDescriptor Text(this IContainer c, string text)
        {
            var element = Slot(c).Set(new TextElement());
            return new TextDescriptor(element).Span(text);
        }

        public static void Text(this IContainer c, Action<TextDescriptor> handler) =>
            handler(new TextDescriptor(Slot(c).Set(new TextElement())));
    }
}
