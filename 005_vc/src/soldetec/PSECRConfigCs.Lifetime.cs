/*
 * Owns a single native PSECRConfig. The constructor allocates it with Native.new and constructs it
 * from all six arguments. release destructs it, frees the size it was given, and nulls the pointer
 * so that a second release is a no-op.
 */
using System;
using dalsalin;

namespace soldetec
{
    public partial class PSECRConfigCs
    {
        /// <summary>
        /// Allocates the native config and copies every argument into it.
        /// </summary>
        unsafe public PSECRConfigCs(int uuid, string comName, int speed, int dataBits, string parity, int stopBits)
        {
            config = (PSECRConfig*)Native.@new((uint)sizeof(PSECRConfig));
            config->construct(uuid, comName, speed, dataBits, parity, stopBits);
        }

        unsafe private void release()
        {
            if (null != config)
            {
                config->destruct();
                Native.delete(config, (uint)sizeof(PSECRConfig));
                config = null;
            }
        }
    }
}
