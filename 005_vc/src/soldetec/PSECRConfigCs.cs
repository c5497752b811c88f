/*
 * Wraps a native PSECRConfig holding connection settings: a uuid, a COM name with serial line
 * fields, a host, a port and a mode. Each getter returns 0 or null while the native pointer is
 * null, so those values cannot be told apart from real zeros. getConfig passes the raw pointer on
 * to native callers, and the native config is released only by an explicit Dispose, never by
 * finalization.
 */
using System;
using dalsalin;

namespace soldetec
{
    public partial class PSECRConfigCs : IDisposable
    {
        unsafe PSECRConfig* config;


        /// <summary>
        /// Supplies 115200, 8, "N" and 1 as the four remaining arguments of the six-argument
        /// constructor.
        /// </summary>
        public PSECRConfigCs(int uuid, string comName)
            : this(uuid, comName, 115200, 8, "N", 1)
        {
        }

        unsafe public int getUuid() {
            if (null != config)
                return config->getUuid();
            return 0;
        }

        unsafe public String getComName()
        {
            if (null != config)
                return new string(config->getComName());
            return null;
        }

        unsafe public int getDataBits()
        {
            if (null != config)
                return config->getDataBits();
            return 0;
        }

        unsafe public String getHost()
        {
            if (null != config)
                return new string(config->getHost());
            return null;
        }

        unsafe public int getMode() { 
            if (null != config)
                return config->getMode();
            return 0;
        }

        unsafe public String getParity()
        {
            if (null != config)
                return new string(config->getParity());
            return null;
        }

        unsafe public int getPort()
        {
            if (null != config)
                return config->getPort();
            return 0;
        }

        unsafe public int getSpeed()
        {
            if (null != config)
                return config->getSpeed();
            return 0;
        }

        unsafe public int getStopBits()
        {
            if (null != config)
                return config->getStopBits();
            return 0;
        }

        /// <summary>
        /// Returns the raw native pointer, which may be null, without giving up ownership of it.
        /// </summary>
        unsafe internal PSECRConfig* getConfig() 
        {
            return config;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                release();
        }
    }
}
