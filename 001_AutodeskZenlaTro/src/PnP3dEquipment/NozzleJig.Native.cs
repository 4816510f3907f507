using System;

namespace Autodesk.ZenlaTro.PnP3dEquipment
{
	public partial class NozzleJig
	{
		/// <summary>
		/// Creates the native nozzle move command the jig runs.
		/// </summary>
		public unsafe NozzleJig()
		{
			m_cmd = new IntPtr(Module1.acutNew((ulong)sizeof(AcPp3dEquipmentNozzleMoveCmd)));
			*GetImp() = new AcPp3dEquipmentNozzleMoveCmd();
		}

		~NozzleJig()
		{
			Dispose(false);
		}

		/// <summary>
		/// Frees the native command, on either path, once.
		/// </summary>
		protected virtual unsafe void Dispose(bool disposing)
		{
			if (m_cmd != IntPtr.Zero)
			{
				Module1.acutDelete(m_cmd.ToPointer());
				m_cmd = IntPtr.Zero;
			}
		}
	}
}
