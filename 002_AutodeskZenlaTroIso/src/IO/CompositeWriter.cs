using System;
using System.Linq;
using Autodesk.ZenlaTro.Iso.Core;
using System.Collections.ObjectModel;

namespace Autodesk.ZenlaTro.Iso.IO
{
	/// <summary>
	/// A writer that composes other writers and takes in T and write TOut.  T, TOut
	/// can be IsoComponent, IsoModel, IsoNode, etc.
	/// </summary>
	/// <typeparam name="T">The type of T to write.</typeparam>
	public class CompositeWriter<T>
		: QueueSource<T>, IWriter<T>
	{
		public CompositeWriter(Controller controller)
			: base(controller)
		{
			Writers = new Collection<IWriter<T>>();
		}

		/// <summary>
		/// Initializes this writer and every writer in its Writers collection.
		/// </summary>
		public override void Init()
		{
			base.Init();

			// An empty Writers collection is rejected here because Write depends on
			// Writers.Last().
			if (Writers.Count == 0)
				throw new InvalidOperationException(
					"'Writers' collection is empty.");

			foreach (var writer in Writers)
			{
				// Each child reads from this writer's queue, so Source must be set before the
				// child's Init runs.
				writer.Source = this;
				writer.Init();
			}
		}

		/// <summary>
		/// Terminates every writer in the Writers collection and then this writer.
		/// </summary>
		public override void Terminate()
		{
			// Children terminate before this writer so they can finish draining the queue first.
			foreach (var writer in Writers)
				writer.Terminate();

			base.Terminate();
		}

		/// <summary>
		/// Returns the Writers property of any object that implements the
		/// ICompositeWriter<T> interface.
		/// </summary>
		public System.Collections.ObjectModel.Collection<IWriter<T>> Writers
		{
			get;
			set;
		}

		/// <summary>
		/// Reference to the source object that this writer writes from.
		/// </summary>
		public ISource<T> Source
		{
			get;
			set;
		}

		/// <summary>
		/// Writes from the current source the collection of T objects using all 
		/// the IWriters defined in the Writers collection.
		/// </summary>
		public void Write()
		{
			VerifyInitialized();

			if (Source == null)
				throw new SourceNullException();

			// In the case of using a CompoundWriter as a source to another 
			// CompositeWriter, there is no need to actually write anything yet,
			// just pull it from its source and queue it for processing.
			// Keep in mind that the source T object is what is being queued and not
			// the where the object was read from (e.g. file).
			while (!Source.EndOfStream)
			{
				var item = Source.Read();

				Enqueue(item);
			}

			// Get a thread safe collection of our models that we have read from the
			// Source.
			var models = _models.ToArray();

			// Step through all IWriters in the this.Writers collection and write the
			// source collection of T objects to the destination.
			foreach (var writer in Writers.Take(Writers.Count - 1))
			{
				// Each child drains the shared queue. It is then refilled from the snapshot so the
				// next writer gets the same items in the same order.
				writer.Write();

				// This avoids returning the models to and from Controller.IO and the
				// Controller.Sink in order to improve performance.  All the IWriters
				// (excluding the last IWriter) running on the CompositeWriter will
				// simply need to write these models and not deal with any other IO.
				foreach (var model in models)
					_models.Enqueue(model);
			}

			// Let the last IWriter send its output back to the Controller.Sink
			// as all the previous IWriters only returned objects via the queue.
			Writers.Last().Write();
		}
	}
}
