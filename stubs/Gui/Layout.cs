/*
 * Stand-in for the widget framework's layout (not the real one): directions, insets, alignments
 * and the flex, wrap, stack, sized and expanded boxes. Each keeps its parameters; nothing is laid out.
 */
using System.Collections.Generic;
using System.Linq;
using Gui.Core.Layout;
using Gui.Widgets.Framework;

namespace Gui.Core.Layout
{
    public enum FlexDirection { Row, Column }

    public readonly record struct EdgeInsets(float Left, float Top, float Right, float Bottom)
    {
        public static EdgeInsets Symmetric(float vertical, float horizontal) => new(horizontal, vertical, horizontal, vertical);
    }
}

namespace Gui.Widgets.Layout
{
    public enum MainAxisAlignment { Start, Center }
    public enum CrossAxisAlignment { Start, Center }
    public enum MainAxisSize { Min, Max }

    /* Children one after another along the direction, spacing apart. */
    public class Flex : Widget
    {
        public readonly FlexDirection Direction;
        public readonly float Spacing;
        public readonly MainAxisAlignment Main;
        public readonly CrossAxisAlignment Cross;
        public readonly MainAxisSize Size;

        public Flex(FlexDirection direction, float spacing, MainAxisAlignment main, CrossAxisAlignment cross, MainAxisSize size, params Widget[] children)
            : base(children)
        {
            Direction = direction; Spacing = spacing; Main = main; Cross = cross; Size = size;
        }
    }

    public class Row : Flex
    {
        public Row(float spacing, MainAxisAlignment main, CrossAxisAlignment cross, MainAxisSize size, Widget[] children)
            : base(FlexDirection.Row, spacing, main, cross, size, children) { }
    }

    /* Children in runs that break when a run is full. */
    public class Wrap : Widget
    {
        public readonly FlexDirection Direction;
        public readonly float Spacing, RunSpacing;
        public readonly MainAxisAlignment Alignment, RunAlignment;
        public readonly CrossAxisAlignment CrossAlignment;

        public Wrap(FlexDirection direction, float spacing, float runSpacing, MainAxisAlignment alignment,
            CrossAxisAlignment crossAlignment, MainAxisAlignment runAlignment, IEnumerable<Widget> children) : base(children.ToArray())
        {
            Direction = direction; Spacing = spacing; RunSpacing = runSpacing;
            Alignment = alignment; CrossAlignment = crossAlignment; RunAlignment = runAlignment;
        }
    }

    /* Children over one another, the last on top. */
    public class Stack : Widget
    {
        public Stack(Widget[] children) : base(children) { }
    }

    /* A null side takes the child's size. */
    public class SizedBox : Widget
    {
        public readonly float? Width, Height;

        public SizedBox(float? width = null, float? height = null, Widget? child = null) : base(child)
        {
            Width = width; Height = height;
        }
    }

    /* Takes what is left of its flex's main axis. */
    public class Expanded : Widget
    {
        public Expanded(Widget child) : base(child) { }
    }
}
