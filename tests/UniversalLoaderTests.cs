/*
 * Tests that the plug-in's ribbon command handler sends a pressed button's command, chosen by the
 * button's Id, to the active drawing, and sends nothing for any other item.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;
using GaltaVik;
using Xunit;

public class RibbonCommandHandlerTests
{
    [Theory]
    [InlineData("SBND_BTN_ID1", "_SBND ")]
    [InlineData("SBND_BTN_ID2", "_SBND_PICK ")]
    [InlineData("SBND_BTN_ID3", "_SBND_ALL ")]
    public void PressedButtonSendsItsCommandToTheActiveDrawing(string buttonId, string command)
    {
        // Opening a new drawing makes it the active one with no sent strings yet, even though
        // DocumentManager is shared by every test.
        Document drawing = Application.DocumentManager.Open("Drawing.dwg");
        RibbonButton button = new RibbonButton { Id = buttonId, CommandHandler = new UniversalLoader.RibbonCommandHandler() };

        button.CommandHandler.Execute(button);

        Assert.Equal(new[] { command }, drawing.SentStrings);
    }

    [Fact]
    public void ParameterThatIsNotARibbonButtonSendsNothing()
    {
        Document drawing = Application.DocumentManager.Open("Drawing.dwg");

        new UniversalLoader.RibbonCommandHandler().Execute(new RibbonLabel { Id = "SBND_BTN_ID1" });

        Assert.Empty(drawing.SentStrings);
    }
}
