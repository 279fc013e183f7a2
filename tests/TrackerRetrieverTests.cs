using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Plugins.Acrobat;
using Plugins.FileExplorer;

namespace Tests;

public class TrackerRetrieverTests
{
    [Fact]
    public void ExplorerWindowNamesItsFolderAndOtherProcessesGetNone()
    {
        using var host = TestHost.Start();

        var document = host.Ask<FileExplorerRetriever>("explorer", @"C:\Users\me\Documents");

        Assert.Equal("Documents", document.DocumentGroupName);
        Assert.Equal(@"C:\Users\me\Documents", document.DocumentName);
        // Another process with the same title gets no document.
        Assert.Null(host.Ask<FileExplorerRetriever>("notepad", @"C:\Users\me\Documents"));
    }

    [Fact]
    public void AcrobatWindowEndsInTheComErrorWithNoDocument()
    {
        using var host = TestHost.Start();
        var error = new StringWriter();
        var standardError = Console.Error;
        // Standard error is captured so the retriever's error output can be counted.
        Console.SetError(error);
        try
        {
            Assert.Null(host.Ask<AcrobatRetreiver>("acrobat", "report.pdf - Adobe Acrobat"));
            Assert.Null(host.Ask<AcrobatRetreiver>("explorer", "Documents"));
        }
        finally
        {
            // It is restored in finally so a failed assertion cannot leave later tests writing
            // into the captured writer.
            Console.SetError(standardError);
        }

        // Only the Acrobat window produces an "error:" line. The explorer window is not handled
        // and writes nothing.
        Assert.Single(error.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries), line => line.StartsWith("error:"));
    }

    [Fact]
    public void RetrieversAreLoadedThroughTheConfiguratorsInCallOrder()
    {
        using var host = TestHost.Start();

        var retreivers = host.DocumentRetreivers.ToList();

        Assert.Contains(retreivers, r => r is AcrobatRetreiver);
        Assert.Contains(retreivers, r => r is FileExplorerRetriever);
        // Each retriever must carry exactly one DocumentRetreiverAttribute, or Single() throws.
        var orders = retreivers.Select(r => r.GetType().GetCustomAttributes(typeof(DocumentRetreiverAttribute), false).Cast<DocumentRetreiverAttribute>().Single().CallOrder).ToList();
        // The host lists retrievers in ascending CallOrder.
        Assert.Equal(orders.OrderBy(o => o), orders);
    }
}
