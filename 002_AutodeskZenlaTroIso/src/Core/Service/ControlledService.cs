namespace Autodesk.ZenlaTro.Iso.Core.Service
{
    /// <summary>
    /// Base of the services the Controller owns: Init sets IsInitialized and takes a logger from the
    /// controller's log service, Terminate clears the flag.
    /// </summary>
    public abstract class ControlledService : IService
    {
        protected ILogger _log;

        protected ControlledService(Controller controller)
        {
            Controller = controller;
            // The log service hands out loggers before its own Init, so subclasses may log from
            // their constructors; it is null only while the Controller builds its own services.
            _log = controller?.Log?.GetLogger(GetType());
        }

        public Controller Controller { get; }

        public bool IsInitialized { get; protected set; }

        public virtual void Init()
        {
            _log = Controller.Log.GetLogger(GetType());
            IsInitialized = true;
        }

        public virtual void Terminate()
        {
            IsInitialized = false;
        }

        /// <exception cref="ServiceNotInitializedException"><see cref="Init"/> has not been called.</exception>
        protected void VerifyInitialized()
        {
            if (!IsInitialized) throw new ServiceNotInitializedException();
        }
    }
}
