/*
 * Stand-in for the widget framework (not the real one): the Widget base. Nothing is drawn here; a
 * widget is a node that keeps its parameters and its children, so a caller can walk the tree.
 */
using System.Collections.Generic;

namespace Gui.Widgets.Framework;

public abstract class Widget
{
    public readonly List<Widget> Children = new();

    // A null child (an empty slot of the caller's) is left out.
    protected Widget(params Widget?[] children)
    {
        foreach (var c in children) if (c != null) Children.Add(c);
    }

    /* This node and every node under it, depth first. */
    public IEnumerable<Widget> All()
    {
        yield return this;
        foreach (var c in Children) foreach (var w in c.All()) yield return w;
    }
}
