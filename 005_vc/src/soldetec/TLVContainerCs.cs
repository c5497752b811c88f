/*
 * Owns a native TLVContainer: it is allocated with Native.@new, constructed in place, filled
 * through the add overloads, read with getLong and getString, and destructed and freed by Dispose.
 * Each constructor except the pointer one follows the same steps: allocate, construct, and on an
 * exception free the memory and rethrow, so a failed construction frees what it allocated. While
 * the pointer is null, adds do nothing and reads return their defaults. The class has no
 * finalizer, so only Dispose releases the native memory.
 */
using System;
using dalsalin;


namespace soldetec
{
    public class TLVContainerCs : IDisposable
    {
        unsafe TLVContainer* tlvContainer;

        internal unsafe TLVContainerCs(ref TLVContainer owner)
        {
            TLVContainer* created = allocate();
            try
            {
                // If allocation returns null, the construct step is skipped and the wrapper stays
                // empty, so its methods fall back to defaults.
                if (null != created)
                    created->construct(ref owner);
            }
            catch
            {
                free(created);
                throw;
            }
            tlvContainer = created;
        }

        internal unsafe TLVContainerCs(TLVContainer* owner)
        {
            // Adopts the pointer without allocating or copying; Dispose on this wrapper will
            // destruct and free it.
            tlvContainer = owner;
            
        }

        unsafe public TLVContainerCs(TLVContainerCs tlvContainer)
        {
            var owner = tlvContainer.tlvContainer;
            TLVContainer* created = allocate();
            try
            {
                // The new container gets its own allocation built from the source's native
                // container, so the two wrappers free separate memory.
                if (null != created)
                    created->construct(ref *owner);
            }
            catch
            {
                free(created);
                throw;
            }
            this.tlvContainer = created;
        }

        unsafe public TLVContainerCs()
        {
            TLVContainer* created = allocate();
            try
            {
                if (null != created)
                    created->construct();
            }
            catch
            {
                free(created);
                throw;
            }
            tlvContainer = created;
        }

        private static unsafe TLVContainer* allocate()
        {
            return (TLVContainer*)Native.@new((uint)sizeof(TLVContainer));
        }

        private static unsafe void free(TLVContainer* container)
        {
            // Native.delete is given the same size that allocate requested.
            Native.delete(container, (uint)sizeof(TLVContainer));
        }

        public unsafe void add(UInt16 tag, Int64 value)
        {
            if (null != this.tlvContainer)
                this.tlvContainer->add1(tag, value);
        }

        public unsafe void add(UInt16 tag, UInt32 value)
        {
            // The cast keeps the bits, so in an unchecked context 3000000000 is passed as
            // -1294967296.
            if (null != this.tlvContainer)
                this.tlvContainer->add1(tag, (int)value);
        }

        public unsafe void add(UInt16 tag, Int32 value)
        {
            if (null != this.tlvContainer)
                this.tlvContainer->add1(tag, value);
        }

        public unsafe void add(UInt16 tag, UInt16 value)
        {
            // The casts here and in the byte overload keep the bits: 40000 is passed as -25536,
            // and a byte of 200 as -56.
            if (null != this.tlvContainer)
                this.tlvContainer->add1(tag, (short)value);
        }

        public unsafe void add(UInt16 tag, Int16 value)
        {
            if (null != this.tlvContainer)
                this.tlvContainer->add1(tag, value);
        }

        public unsafe void add(UInt16 tag, byte value)
        {
            if (null != this.tlvContainer)
                this.tlvContainer->add1(tag, (sbyte)value);
        }

        /// <summary>
        /// Text such as the operation names of EcrConstantsCs; a null value adds nothing.
        /// </summary>
        public unsafe void add(UInt16 tag, String value)
        {
            if (null != this.tlvContainer && null != value)
            {
                // The temporary byte copy is deleted as soon as add1 returns, so the container has
                // to keep its own copy of the text.
                sbyte* text = Native.copy(value);
                this.tlvContainer->add1(tag, text);
                Native.deleteArray(text);
            }
        }

        /// <summary>
        /// The tag's number; defaultValue when the tag is absent or does not hold a number.
        /// </summary>
        public unsafe Int64 getLong(UInt16 tag, Int64 defaultValue = 0)
        {
            // defaultValue is passed to the native getLong as well, and is also returned when
            // there is no container.
            if (null != this.tlvContainer)
                return this.tlvContainer->getLong(tag, defaultValue);
            return defaultValue;
        }

        /// <summary>
        /// The tag's value as text, numbers included; null when the tag is absent.
        /// </summary>
        public unsafe String getString(UInt16 tag)
        {
            if (null != this.tlvContainer)
            {
                sbyte* f = this.tlvContainer->getString(tag);
                if (null != f)
                    return new string(f);
            }

            return null;
        }

        public unsafe void clear()
        {
            if (null != this.tlvContainer)
                this.tlvContainer->clear();
        }

        unsafe internal TLVContainer* getTlvContainer()
        {
            return tlvContainer;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            if (disposing && null != tlvContainer)
            {
                tlvContainer->destruct();
                free(tlvContainer);
                // Clearing the field makes a second Dispose a no-op and sends later calls to their
                // defaults.
                tlvContainer = null;
            }
        }
    }
}
