/*
 * Base for rules that map a bound item to the type of the view template that displays it.
 */
using System;

namespace VELNORA.Desktop.Presentation.TemplateSelectors
{
    public abstract class AbstractTemplateConventionHandler
    {
        public abstract Type GetTemplateTypeFor(object item);

        protected AbstractTemplateConventionHandler()
        {
        }
    }
}
