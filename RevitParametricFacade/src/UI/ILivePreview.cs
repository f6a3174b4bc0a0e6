using System;

namespace RevitParametricFacade.UI
{
    /// <summary>
    /// What LivePreview asks of a window it runs: a revision that moves with every change, a
    /// preview the window can start itself, and a line to tell how the last preview went.
    /// </summary>
    public interface ILivePreview
    {
        /// <summary>Counts the changes made in the window, so a changed window never matches an earlier build.</summary>
        int Revision { get; }
        /// <summary>Set by LivePreview while the window is open: builds the preview in the model and gives the error, or null.</summary>
        Func<string> LiveBuilder { get; set; }
        /// <summary>The window offers its preview and look-around buttons.</summary>
        void EnableLivePreview();
        void ShowPreviewNote(string text);
    }
}
