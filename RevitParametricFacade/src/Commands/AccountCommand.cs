/*
 * Two Revit external commands that open windows. The first shows the account dialog modally and
 * always reports success. The second opens the chat window only after the cloud account check
 * passes; otherwise it returns Cancelled, and an exception during setup becomes a Failed result.
 */
using System;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitParametricFacade.Core;

namespace RevitParametricFacade.Commands
{
    // Account / sign in.
    [Transaction(TransactionMode.Manual)]
    public class AccountCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message,
                              ElementSet elements)
        {
            // The using block disposes the window as soon as the modal ShowDialog call returns,
            // whatever the dialog outcome.
            using (var w = new AccountWindow(false, false))
                w.ShowDialog(RevitOwner.Instance);
            return RevitEnums.Succeeded;
        }
    }

    [Transaction(TransactionMode.Manual)]
    public class AiChatCommand : IExternalCommand
    {
        public Result Execute(ExternalCommandData commandData, ref string message,
                              ElementSet elements)
        {
            // AI chat needs the cloud account to allow it first.
            if (!PelvatraCloud.EnsureAi(RevitOwner.Instance)) return RevitEnums.Cancelled;
            try
            {
                // The bridge is initialised before the window opens, and an exception from either
                // call lands in the catch below.
                UI.RevitBridge.Init();
                UI.AiChatWindow.Open();
                return RevitEnums.Succeeded;
            }
            catch (Exception ex)
            {
                // Revit shows this message text to the user when the command returns Failed.
                message = ex.Message;
                return RevitEnums.Failed;
            }
        }
    }
}
