using System;

namespace HardwareAccess.Helpers
{
    /// <summary>
    /// Class used for the disconnect callback from the pos device.
    /// </summary>
    public class DisconnectCallbackImpl : soldetec.DisconnectCallbackCs
    {
        /// <summary>
        /// Ip callback that is used when there is a disconnect from the pos device.
        /// </summary>
        private Action disconnectHandler;

        public DisconnectCallbackImpl(Action disconnectHandler)
        {
            this.disconnectHandler = disconnectHandler;
        }

        /// <summary>
        /// Method that is invoked when there is a disconnect event from the pos device.
        /// </summary>
        public override void onDisconnect()
        {
            // With a null handler a disconnect is ignored.
            disconnectHandler?.Invoke();
        }
    }
}
