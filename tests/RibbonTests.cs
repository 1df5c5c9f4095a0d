using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Outlook;
using OutlookAddIn2;
using Xunit;

namespace Tests
{
    public class RibbonTests
    {
        [Fact]
        public void ComposeRibbonNamesCallbacksThatRibbon1HasInTheShapeOfficeCalls()
        {
            var outlook = new Application();
            var ribbon = new ThisAddIn(outlook).RequestRibbon();

            var customUI = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Mail.Compose"));
            var callbacks = customUI.Descendants().Attributes()
                .Where(a => a.Name == "onLoad" || a.Name == "onAction" || a.Name == "getVisible").ToList();
            // Five callback attributes, each naming a public Ribbon1 method with the one parameter
            // and return type Office calls it with.
            Assert.Equal(5, callbacks.Count);
            foreach (var callback in callbacks)
            {
                var method = typeof(Ribbon1).GetMethod(callback.Value);
                Assert.NotNull(method);
                var parameter = method.GetParameters().Single().ParameterType;
                Assert.Equal(callback.Name == "onLoad" ? typeof(IRibbonUI) : typeof(IRibbonControl), parameter);
                Assert.Equal(callback.Name == "getVisible" ? typeof(bool) : typeof(void), method.ReturnType);
            }
            // Any other ribbon id gets null, so no ribbon is added outside the compose window.
            Assert.Null(ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));

            var ribbon1 = (Ribbon1)ribbon;
            // Hidden with no inspector, and with an inspector whose item is not a MailItem.
            Assert.False(ribbon1.GetRibbonVisibility(null));
            outlook.Inspector = new Inspector { CurrentItem = new object() };
            Assert.False(ribbon1.GetRibbonVisibility(null));
            outlook.Inspector.CurrentItem = new MailItem();
            Assert.True(ribbon1.GetRibbonVisibility(null));
        }
    }
}
