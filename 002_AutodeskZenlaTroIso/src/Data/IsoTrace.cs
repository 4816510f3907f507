using System;
using System.Reflection;
using Autodesk.ZenlaTro.Iso.Core;
using Autodesk.ZenlaTro.Iso.Core.Service;

namespace Autodesk.ZenlaTro.Iso.Data
{
    /// <summary>
    /// For the same API trace bickerings, when there is no tool like ANTS PROFILING
    /// you can use IsoTrace to initial an object, then this object will be handled by .Net refrence tracing mechanism.
    /// when the object goes out of scope, the API monitor service will record the method when this object is used in.
    /// </summary>
    public sealed class IsoTrace : IDisposable
	{
		#region Constructors and Destructor

		/// <summary>
		/// Calls Start immediately, so use it in a using block to pair it with End on every exit
		/// path.
		/// </summary>
		public IsoTrace(Controller controller, MethodBase method)
		{
            if (method == null || controller == null || controller.Monitor == null)
			{
				// Throws without naming the parameter, so the message does not tell which argument
				// was missing.
				throw new ArgumentNullException();
			}

			_method = method;
			_monitor = controller.Monitor;
			_monitor.Start(_method);
		}

		#endregion

		#region IDisposable Members

		/// <summary>
		/// Each Dispose call records End again; it is not guarded against repeats.
		/// </summary>
		public void Dispose()
		{
			if (_monitor != null)
			{
				_monitor.End(_method);
			}
		}

		#endregion

		#region Privat Members

		private MethodBase _method;
		private MonitorService _monitor;

		#endregion
	}
}
