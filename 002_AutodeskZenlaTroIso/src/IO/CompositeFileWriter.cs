using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Core;

namespace Autodesk.ZenlaTro.Iso.IO
{
	/// <summary>
	/// A writer that composes file writers and takes in T and write TOut.  T, TOut
	/// can be IsoComponent, IsoModel, IsoNode, etc.
	/// </summary>
	/// <typeparam name="T">The type of T to write.</typeparam>
	public class CompositeFileWriter<T>
		: CompositeWriter<T>, IFileWriter<T>
	{
		public CompositeFileWriter(Controller controller)
			: base(controller)
		{
		}

		/// <summary>
		/// Returns all the IFileWriter typed properties of any object
		/// contained in the Writers collection that are of type IFileWriter<T>.
		/// </summary>
		private IEnumerable<IFileWriter<T>> FileWriters
		{
			// Re-evaluated on every access, so writers added to Writers later are included.
			get { return Writers.OfType<IFileWriter<T>>(); }
		}

		/// <summary>
		/// The full path of the file to write to.
		/// </summary>
		public string OutputPath
		{
			get
			{
				// Without this check an empty set would reach Single and fail with a less telling
				// error.
				if (FileWriters.Count() == 0)
					throw new InvalidOperationException(
						"No file writers in 'Writers' collection.");

				// Single throws when the file writers disagree on OutputPath, so reading it only
				// succeeds while every writer shares one path. The setter keeps that true.
				return FileWriters.Select(writer => writer.OutputPath).Distinct().Single();
			}
			set
			{
				if (FileWriters.Count() == 0)
					throw new InvalidOperationException(
						"No file writers in 'Writers' collection.");

				foreach (var writer in FileWriters)
					writer.OutputPath = value;
			}
		}

		public IEnumerable<string> GeneratedFiles
		{
			get
			{
				// Merges the file lists of all writers and sorts them by ordinal text so the
				// result does not depend on writer order.
				return FileWriters.SelectMany(writer => writer.GeneratedFiles).OrderBy(s => s);
			}
		}
	}
}
