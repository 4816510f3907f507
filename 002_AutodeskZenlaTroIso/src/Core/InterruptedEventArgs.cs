/*
 * Carries the message and the model for an interruption event. The constructor rejects a null or
 * empty message and a null model, and ToString returns the message.
 */
using System;
using Autodesk.ZenlaTro.Iso.Data;
namespace Autodesk.ZenlaTro.Iso.Core
{
	public class InterruptedEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public IsoModel Model { get; private set; }

		public InterruptedEventArgs( string message, IsoModel model )
		{
			if( string.IsNullOrEmpty( message ) ) throw new ArgumentNullException( "message" );
			if( model == null ) throw new ArgumentNullException( "model" );
			this.Message = message;
			this.Model = model;
		}

		public override string ToString()
		{
			return Message;
		}
	}
}
