/*
 * Resolves a template by convention: same namespace, the item's type name with "Layout" appended.
 */
using System;

namespace VELNORA.Desktop.Presentation.TemplateSelectors
{
    internal class LayoutTemplateConventionHandler : AbstractTemplateConventionHandler
    {
        public override Type GetTemplateTypeFor(object item)
        {
            var itemType = item.GetType();
            var templateType = $"{itemType.Namespace}.{itemType.Name}Layout";
            // For example, an item of type Ns.Foo resolves to Ns.FooLayout. Passing true makes a
            // missing type throw instead of returning null.
            return Type.GetType(templateType, true);
        }
    }
}
