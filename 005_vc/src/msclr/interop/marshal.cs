/*
 * Native memory created during marshaling is wrapped in node objects that free it on Dispose, and
 * marshal_context keeps such nodes in a list and disposes them together. hglobal_string_node
 * copies a .NET string into unmanaged UTF-16 memory and returns the pointer through its
 * constructor's out-pointer. char_buffer_node releases a byte buffer with Native.deleteArray. Both
 * node types free their memory from Dispose and from their finalizer, but marshal_context only
 * acts when it is disposed explicitly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace msclr.interop
{
    internal class context_node_base
    {
        public static bool _Needs_Context = true;

        public context_node_base()
        {
        }
    }

    internal class char_buffer_node : context_node_base, IDisposable
    {
        private unsafe sbyte* _ptr;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            Native.deleteArray(_ptr);
        }

        ~char_buffer_node()
        {
            Dispose(false);
        }
    }

    internal class hglobal_string_node : context_node_base, IDisposable
    {
        private readonly IntPtr _ip;

        public unsafe hglobal_string_node(char** _to_object, string _from_object)
        {
            // Marshal.StringToHGlobalUni returns IntPtr.Zero for a null string, so *_to_object
            // becomes null and free_string later skips the free.
            _ip = Marshal.StringToHGlobalUni(_from_object);
            *_to_object = (char*)_ip.ToPointer();
        }

        private void free_string()
        {
            if (_ip != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_ip);
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            free_string();
        }

        ~hglobal_string_node()
        {
            Dispose(false);
        }
    }

    /// marshal_context can be used as the context for all marshaling conversions to provide a more 
    /// consistent experience when throwing exception requires that we cleanup the variables declared 
    /// in the context
    internal class marshal_context : IDisposable
    {
        internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

        public marshal_context()
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Walks _clean_up_list in insertion order and skips entries that are not
                // IDisposable.
                foreach (object node in _clean_up_list)
                {
                    IDisposable disposable = node as IDisposable;
                    if (disposable != null)
                        disposable.Dispose();
                }
                // Emptied so that a second Dispose frees nothing twice.
                _clean_up_list.Clear();
            }
        }
    }
}
