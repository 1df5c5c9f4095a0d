// Stand-in for Office's ribbon types (Microsoft.Office.Core) and the add-in base of the Office tools
// (Microsoft.Office.Tools): neither is served here. Only what the add-in and the example call.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonUI
    {
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}

namespace Microsoft.Office.Tools
{
    using Microsoft.Office.Core;

    public abstract class AddInBase
    {
        // What the host calls when it asks the add-in for its ribbon.
        public IRibbonExtensibility RequestRibbon()
        {
            return CreateRibbonExtensibilityObject();
        }

        protected virtual IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            return null;
        }
    }
}
