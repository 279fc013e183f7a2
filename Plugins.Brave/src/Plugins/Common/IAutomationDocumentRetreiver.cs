using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.Common;

/// <summary>
/// Reads a document from a window through a UI automation path.
/// </summary>
public interface IAutomationDocumentRetreiver
{
    /// <summary>Whether the window's tree has the path.</summary>
    bool TestRules(IntPtr windowHandle);

    /// <summary>The document that the path's element shows, or null.</summary>
    DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);
}
