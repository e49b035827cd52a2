/*
 * Changes the User Interface Privilege Isolation message filter, which decides which window
 * messages from lower-integrity processes are delivered. ProcessFilter changes the process-wide
 * filter through ChangeWindowMessageFilter. GetWindowFilter returns a filter bound to one window
 * handle that uses ChangeWindowMessageFilterEx and can also reset a message. Every public method
 * funnels into a private Modify per message ID, and Modify throws Win32Exception with the last
 * Win32 error when the call fails. Batch and range overloads stop at the first failing ID and
 * leave earlier changes in place.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Torderel.CalvaNor.Foundation.System.Native.User32;

namespace Torderel.CalvaNor.Foundation.System;

public static class WindowMessageCenter
{
    /// <summary>
    /// One shared instance. It holds no state, because the process-wide filter lives in the
    /// operating system.
    /// </summary>
    public static ProcessMessageFilter ProcessFilter { get; } = new ProcessMessageFilter();
    
    /// <summary>
    /// Each call returns a new filter object that holds only the window handle.
    /// </summary>
    public static WindowMessageFilter GetWindowFilter(IntPtr windowHandle)
    {
        return new WindowMessageFilter(windowHandle);
    }

    public class WindowMessageFilter
    {
        public IntPtr WindowHandle { get; }

         public WindowMessageFilter(IntPtr windowHandle)
        {
            WindowHandle = windowHandle;
        }

         private void Modify(uint messageId, ChangeWindowMessageFilterExAction action)
        {
            var structure = new CHANGEFILTERSTRUCT();
            // The structure's size field has to be set before the call, since the API checks it.
            structure.size = (uint) Marshal.SizeOf(structure);
            structure.messageFilterInfo = MessageFilterInfo.None;

            // The structure is passed by ref so the API can write status back into it; that status
            // is then ignored.
            if (!User32Dll.ChangeWindowMessageFilterEx(WindowHandle, messageId, action, ref structure))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        
        public void Allow(uint messageId)
        {
            Modify(messageId, ChangeWindowMessageFilterExAction.Allow);
        }

        public void Allow(IEnumerable<uint> messageIds)
        {
            // IDs are applied in enumeration order, and an exception leaves the IDs before it
            // already changed.
            foreach (var messageId in messageIds)
            {
                Modify(messageId, ChangeWindowMessageFilterExAction.Allow);
            }
        }

        public void Allow(uint messageIdsMin, int count)
        {
            // A count of zero is accepted and changes nothing.
            if (count < 0)
            {
                throw new ArgumentException("count has to be a positive number", "count");
            }
            // Covers IDs from messageIdsMin up to, but not including, messageIdsMin + count.
            // Example: 0x400 with count 3 changes 0x400, 0x401 and 0x402. In the default unchecked
            // context, a range that passes uint.MaxValue wraps end below the start, and the loop
            // then runs zero times.
            for (uint id = messageIdsMin, end = messageIdsMin + (uint) count; id < end; id++)
            {
                Modify(id, ChangeWindowMessageFilterExAction.Allow);
            }
        }
        
        /// <summary>
        /// Deny blocks the message for this window.
        /// </summary>
        public void Deny(uint messageId)
        {
            Modify(messageId, ChangeWindowMessageFilterExAction.Deny);
        }

        public void Deny(IEnumerable<uint> messageIds)
        {
            foreach (var messageId in messageIds)
            {
                Modify(messageId, ChangeWindowMessageFilterExAction.Deny);
            }
        }

        public void Deny(uint messageIdsMin, int count)
        {
            if (count < 0)
            {
                throw new ArgumentException("count has to be a positive number", "count");
            }
            for (uint id = messageIdsMin, end = messageIdsMin + (uint) count; id < end; id++)
            {
                Modify(id, ChangeWindowMessageFilterExAction.Deny);
            }
        }

        /// <summary>
        /// Reset returns the message to the default filtering for this window.
        /// </summary>
        public void Reset(uint messageId)
        {
            Modify(messageId, ChangeWindowMessageFilterExAction.Reset);
        }

        public void Reset(IEnumerable<uint> messageIds)
        {
            foreach (var messageId in messageIds)
            {
                Modify(messageId, ChangeWindowMessageFilterExAction.Reset);
            }
        }

        public void Reset(uint messageIdsMin, int count)
        {
            if (count < 0)
            {
                throw new ArgumentException("count has to be a positive number", "count");
            }
            for (uint id = messageIdsMin, end = messageIdsMin + (uint) count; id < end; id++)
            {
                Modify(id, ChangeWindowMessageFilterExAction.Reset);
            }
        }
    }

    public class ProcessMessageFilter
    {
        /// <summary>
        /// Unlike the per-window filter, the process-wide call only supports adding and removing,
        /// so this class has no Reset.
        /// </summary>
        private void Modify(uint messageId, ChangeWindowMessageFilterFlag flag)
        {
            if (!User32Dll.ChangeWindowMessageFilter(messageId, flag))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public void Allow(uint messageId)
        {
            Modify(messageId, ChangeWindowMessageFilterFlag.Add);
        }
        
        public void Allow(IEnumerable<uint> messageIds)
        {
            foreach (var messageId in messageIds)
            {
                Modify(messageId, ChangeWindowMessageFilterFlag.Add);
            }
        }

        public void Allow(uint messageIdsMin, int count)
        {
            if (count < 0)
            {
                throw new ArgumentException("count has to be a positive number", "count");
            }
            for (uint id = messageIdsMin, end = messageIdsMin + (uint) count; id < end; id++)
            {
                Modify(id, ChangeWindowMessageFilterFlag.Add);
            }
        }
        
        /// <summary>
        /// Deny maps to Remove, taking the message off the process's allowed list.
        /// </summary>
        public void Deny(uint messageId)
        {
            Modify(messageId, ChangeWindowMessageFilterFlag.Remove);
        }

        public void Deny(IEnumerable<uint> messageIds)
        {
            foreach (var messageId in messageIds)
            {
                Modify(messageId, ChangeWindowMessageFilterFlag.Remove);
            }
        }

        /// <summary>
        /// Same range rules as Allow: a zero count does nothing, and a range that passes
        /// uint.MaxValue wraps and runs zero times.
        /// </summary>
        public void Deny(uint messageIdsMin, int count)
        {
            if (count < 0)
            {
                throw new ArgumentException("count has to be a positive number", "count");
            }
            for (uint id = messageIdsMin, end = messageIdsMin + (uint) count; id < end; id++)
            {
                Modify(id, ChangeWindowMessageFilterFlag.Remove);
            }
        }
    } 
}
