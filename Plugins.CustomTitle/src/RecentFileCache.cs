using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// One document per window, kept while the window shows the same process and title.
/// </summary>
internal class RecentFileCache
{
    /// <summary>
    /// How many lookups may find no recent file before such an answer is cached.
    /// </summary>
    private const int JumpListFileRetries = 3;

    private readonly Dictionary<IntPtr, (string ProcessName, string WindowTitle, DocumentInfo Document)> documents = new();
    private int jumpListFileTries;

    /// <summary>
    /// The window's cached document, or null; an entry for a window whose title or process has
    /// changed is dropped.
    /// </summary>
    public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
    {
        if (!documents.TryGetValue(application.WindowHandle, out var entry))
        {
            return null;
        }

        if (entry.ProcessName == application.ProcessName && entry.WindowTitle == application.WindowTitle)
        {
            return entry.Document;
        }

        documents.Remove(application.WindowHandle);
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo document)
    {
        documents[application.WindowHandle] = (application.ProcessName, application.WindowTitle, document);
        jumpListFileTries = 0;
    }

    /// <summary>
    /// Counts a lookup that found no recent file when asked to, and says whether there have been
    /// more such lookups than are retried.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool countTry)
    {
        if (countTry)
        {
            jumpListFileTries++;
        }

        return jumpListFileTries > JumpListFileRetries;
    }
}
