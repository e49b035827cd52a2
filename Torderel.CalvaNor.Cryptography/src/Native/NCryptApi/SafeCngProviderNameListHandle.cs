using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Torderel.CalvaNor.Cryptography.Native.NCryptApi;

        /// <summary>
        /// SafeHandle around a NCryptProviderName* structure.
        /// </summary>
        internal class SafeCngProviderNameListHandle : SafeCngBufferHandle
        {
            /// <summary>
            /// The parameterless constructor yields an owning zero handle for native out
            /// parameters.
            /// </summary>
            private SafeCngProviderNameListHandle()
                : base()
            {
            }

            public SafeCngProviderNameListHandle(IntPtr pProviderList, bool ownsHandle)
                : base(pProviderList, ownsHandle)
            {
            }

            public static SafeCngProviderNameListHandle Zero
            {
                get
                {
                    return new SafeCngProviderNameListHandle();
                }
            }

            /// <summary>
            /// Walks a contiguous native array of pdwCount entries, stepping by the marshaled
            /// struct size. For example, with 3 entries of 8 bytes it reads at offsets 0, 8 and 16.
            /// A count of 0 returns an empty list.
            /// pdwCount must come from the same enumeration call.
            /// </summary>
            public List<CngProviderName> GetProviderList(uint pdwCount)
            {
                var providerNames = new List<CngProviderName>();
                var unmanagedProviderName = handle;
                for (var index = 0; index < pdwCount; index++)
                {
                    providerNames.Add(Marshal.PtrToStructure<CngProviderName>(unmanagedProviderName));
                    unmanagedProviderName += Marshal.SizeOf<CngProviderName>();
                }

                return providerNames;
            }
        }
