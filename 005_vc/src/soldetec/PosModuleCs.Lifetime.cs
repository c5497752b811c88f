using System;

namespace soldetec {
public unsafe partial class PosModuleCs
{
    /// <summary>
    /// The module connects to the terminal that config names when a transaction starts.
    /// </summary>
    public PosModuleCs(PSECRConfigCs config)
    {
        posModule = soldetec.Module1.createPosModule(config.getConfig());
    }

    /// <summary>
    /// Ends a running transaction and closes the connection, which calls the disconnect callback.
    /// </summary>
    private void Release()
    {
        PosModule* m_posModule = posModule;
        if (m_posModule != null)
        {
            posModule = null;
            soldetec.Module1.destroyPosModule(m_posModule);
        }
    }

    ~PosModuleCs()
    {
        Dispose(false);
    }
}
}
