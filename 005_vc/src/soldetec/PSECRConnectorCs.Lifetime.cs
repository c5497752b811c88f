/*
 * Owns a single native PSECRConnector built from the native config that the given PSECRConfigCs
 * holds. release destructs it, frees its size, and nulls the pointer so that a second release does
 * nothing.
 */
using System;
using dalsalin;

namespace soldetec
{
    public partial class PSECRConnectorCs
    {
        /// <summary>
        /// The connector keeps what it needs of config; it starts closed.
        /// </summary>
        unsafe public PSECRConnectorCs(PSECRConfigCs config)
        {
            psEcrConnector = (PSECRConnector*)Native.@new((uint)sizeof(PSECRConnector));
            psEcrConnector->construct(config.getConfig());
        }

        unsafe private void release()
        {
            if (null != psEcrConnector)
            {
                psEcrConnector->destruct();
                Native.delete(psEcrConnector, (uint)sizeof(PSECRConnector));
                psEcrConnector = null;
            }
        }
    }
}
