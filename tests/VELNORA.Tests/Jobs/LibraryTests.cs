using System.Linq;
using System.Runtime.Serialization;
using VELNORA.Desktop.ComponentModel;
using VELNORA.Desktop.Presentation.TemplateSelectors;
using VELNORA.Desktop.Presentation.WelcomeWizard;
using Xunit;

namespace VELNORA.Tests.Jobs
{
    public class LibraryTests
    {
        // The default convention of ConventionTemplateSelector (WPF) finds a layout for every wizard and settings page.
        [Fact]
        public void Every_registered_page_has_its_layout_by_convention()
        {
            using (var program = new ProgramContext())
            {
                var pages = program.Container.Kernel.GetAssignableHandlers(typeof(AbstractWelcomeWizardPage))
                    .Concat(program.Container.Kernel.GetAssignableHandlers(typeof(IUserSettings)))
                    .Select(h => h.ComponentModel.Implementation).ToArray();
                Assert.Equal(6, pages.Length);
                var convention = new LayoutTemplateConventionHandler();
                foreach (var page in pages)
                {
                    // Only the item's type matters; some pages need view services Mono lacks to be built.
                    var layout = convention.GetTemplateTypeFor(FormatterServices.GetUninitializedObject(page));
                    Assert.Equal(page.FullName + "Layout", layout.FullName);
                }
            }
        }
    }
}
