/*
 * Marks a field as an input cell template; it carries no data.
 */
using System;

namespace UI.Interaction
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class UIInputCellTemplateAttribute : Attribute { }
}
