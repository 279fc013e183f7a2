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
			_cachedDocumentInfo = GeDocumentInfoImp();
			_previousWindowTitle = application.WindowTitle;
			return _cachedDocumentInfo;
		}

		private DocumentInfo GeDocumentInfoImp()
		{
			object obj = null;
			object obj2 = null;
			object obj3 = null;
			object obj4 = null;
			object obj5 = null;
			string text = null;
			try
			{
				obj = Activator.CreateInstance(Type.GetTypeFromProgID("<application prog id>"));
				obj2 = InvokeMethod(obj, "GetAVDoc", BindingFlags.InvokeMethod, null);
				if (obj2 == null)
				{
					ApplicationLog.WriteInfo("Warning could not get AVDoc.", Array.Empty<object>());
					return null;
				}
				obj3 = InvokeMethod(obj2, "GetPDDoc", BindingFlags.InvokeMethod, null);
				obj4 = InvokeMethod(obj3, "GetFileName", BindingFlags.InvokeMethod, null);
				obj5 = InvokeMethod(obj4, "<document path member>", BindingFlags.GetProperty, null);
				if (obj5 == null)
				{
					return null;
				}
				text = obj5.ToString();
				if (text.StartsWith("/"))
				{
					text = text.Substring(1, 1) + ":" + text.Substring(2);
					text = text.Replace('/', '\\');
					return new DocumentInfo
					{
						DocumentGroupName = Path.GetFileName(text),
						DocumentName = text,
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
				if (obj4 != null)
				{
					Marshal.ReleaseComObject(obj4);
				}
				if (obj3 != null)
				{
					Marshal.ReleaseComObject(obj3);
				}
				if (obj2 != null)
				{
					Marshal.ReleaseComObject(obj2);
				}
				if (obj != null)
				{
					Marshal.ReleaseComObject(obj);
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
