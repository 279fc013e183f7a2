using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// Names the folder that a File Explorer window shows, read from its title, as the document:
    /// the folder's name is the group and the title (a name or a full path) the document name.
    /// </summary>
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Cache)]
    public class FileExplorerRetriever : DocumentRetreiverBase
    {
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return "explorer".Equals(application.ProcessName, StringComparison.OrdinalIgnoreCase);
        }

        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            string folder = application.WindowTitle?.Trim();
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }

            string path = folder.TrimEnd('\\', '/');
            string folderName = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            return new DocumentInfo
            {
                DocumentGroupName = string.IsNullOrEmpty(folderName) ? folder : folderName,
                DocumentName = folder,
                DocumentType = "folder"
            };
        }
    }
}
