using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.Acrobat
{
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByProcess)]
	public class AcrobatRetreiver : DocumentRetreiverBase
	{
		private string _previousWindowTitle;

		private DocumentInfo _cachedDocumentInfo;

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return "acrobat".Equals(application.ProcessName, StringComparison.OrdinalIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			if (_previousWindowTitle == application.WindowTitle)
			{
				return _cachedDocumentInfo;
			}
			_cachedDocumentInfo = GetDocumentInfoImp();
			_previousWindowTitle = application.WindowTitle;
			return _cachedDocumentInfo;
		}

		private DocumentInfo GetDocumentInfoImp()
		{
			object application = null;
			object avDoc = null;
			object pdDoc = null;
			object fileName = null;
			object documentPath = null;
			string path = null;
			try
			{
				application = Activator.CreateInstance(Type.GetTypeFromProgID("<application prog id>"));
				avDoc = InvokeMethod(application, "GetAVDoc", BindingFlags.InvokeMethod, null);
				if (avDoc == null)
				{
					ApplicationLog.WriteInfo("Warning could not get AVDoc.");
					return null;
				}
				pdDoc = InvokeMethod(avDoc, "GetPDDoc", BindingFlags.InvokeMethod, null);
				fileName = InvokeMethod(pdDoc, "GetFileName", BindingFlags.InvokeMethod, null);
				documentPath = InvokeMethod(fileName, "<document path member>", BindingFlags.GetProperty, null);
				if (documentPath == null)
				{
					return null;
				}
				path = documentPath.ToString();
				if (path.StartsWith("/"))
				{
					path = path.Substring(1, 1) + ":" + path.Substring(2);
					path = path.Replace('/', '\\');
					return new DocumentInfo
					{
						DocumentGroupName = Path.GetFileName(path),
						DocumentName = path,
						DocumentType = "pdf document"
					};
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
			finally
			{
				if (fileName != null)
				{
					Marshal.ReleaseComObject(fileName);
				}
				if (pdDoc != null)
				{
					Marshal.ReleaseComObject(pdDoc);
				}
				if (avDoc != null)
				{
					Marshal.ReleaseComObject(avDoc);
				}
				if (application != null)
				{
					Marshal.ReleaseComObject(application);
				}
			}
			return null;
		}

		private static object InvokeMethod(object obj, string methodName, BindingFlags invokeFlags, params object[] parameters)
		{
			return obj.GetType().InvokeMember(methodName, invokeFlags, null, obj, parameters);
		}
	}
}
