/*
 * Wraps the native CA module library so managed code can list root and signer modules, set up
 * signer modules, and read back certificates, backups and generated C source. Each public call
 * first copies its managed arguments into native structs, using zeroed stack values and a
 * NativeBuffers instance for any pointed-to memory. It then makes one native call and copies the
 * results back into the managed objects. A call stops at its first failing step and returns that
 * step's code. The native memory lives only until the using block ends, so every copy out of it
 * happens inside that block.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace CAModuleLibrary
{
    /// <summary>
    /// The native layer of the CA module wrapper: the native structs, the imports of the native CA
    /// module library (CAModule.dll on Windows, libCAModule.so on Linux) and the public calls.
    /// Each call copies its managed arguments into native structs, calls the native function and
    /// copies the results back. Every call returns a CAModuleError code.
    /// </summary>
    public partial class CAModule
    {
        /// <summary>
        /// Given without prefix or extension, so the runtime's library probing finds the platform
        /// file named in the summary.
        /// </summary>
        private const string NativeLibraryName = "CAModule";

        #region Native structs

        // The certificate definition structs are packed to one byte, as the native library lays
        // them out.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct atcacert_device_loc_s
        {
            /// <summary>
            /// Packed, this struct is 10 bytes: a 4-byte zone, two single bytes and two ushorts;
            /// that size feeds the layout of every struct that embeds it.
            /// </summary>
            public int zone;
            public byte slot;
            public byte is_genkey;
            public ushort offset;
            public ushort count;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct atcacert_cert_loc_s
        {
            /// <summary>
            /// Four bytes: an offset and a count, each a ushort.
            /// </summary>
            public ushort offset;
            public ushort count;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct atcacert_cert_element_s
        {
            /// <summary>
            /// The element is 30 bytes packed (16 + 10 + 4). UnmanagedCopyString fills id with at
            /// most 15 bytes, so byte 15 stays zero as the terminator.
            /// </summary>
            public fixed byte id[16];
            public atcacert_device_loc_s device_loc;
            public atcacert_cert_loc_s cert_loc;
        }

        // 97 bytes with 4-byte pointers, 105 bytes with 8-byte pointers.
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct atcacert_def_s
        {
            public int type;
            public byte template_id;
            public byte chain_id;
            public byte private_key_slot;
            public int sn_source;
            public atcacert_device_loc_s cert_sn_dev_loc;
            public int issue_date_format;
            public int expire_date_format;
            public atcacert_cert_loc_s tbs_cert_loc;
            public byte expire_years;
            public atcacert_device_loc_s public_key_dev_loc;
            public atcacert_device_loc_s comp_cert_dev_loc;
            public fixed ushort std_cert_elements[16];      // 8 atcacert_cert_loc_s
            /// <summary>
            /// cert_elements and cert_template point into NativeBuffers memory set up by
            /// AllocAtcaCertDef or UnmanagedCopyAtcaCertDef. They are valid only until that
            /// NativeBuffers is disposed.
            /// </summary>
            public atcacert_cert_element_s * cert_elements;
            public byte cert_elements_count;
            public byte * cert_template;
            public ushort cert_template_size;
        }

        private unsafe struct camod_Module
        {
            /// <summary>
            /// This struct has no Pack value, so it takes the default sequential layout with
            /// natural alignment. moduleSN and version fill 73 bytes, and type then starts at
            /// offset 76 after 3 bytes of padding.
            /// </summary>
            public fixed byte moduleSN[9];
            public fixed byte version[64];
            public int type;
            public int status;
            public fixed byte name[64];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct camod_SignerModuleConfig
        {
            /// <summary>
            /// With Pack = 1 the fields sit back to back. For example, signerCertDef starts at
            /// offset 203 (64 + 2 + 64 + 9 + 64).
            /// </summary>
            public fixed byte name[64];
            public fixed byte signerId[2];
            public fixed byte rootId[64];
            public fixed byte rootSN[9];
            public fixed byte caPublicKey[64];
            public atcacert_def_s signerCertDef;
            public atcacert_def_s deviceCertDef;
            public fixed byte signingPassword[32];
            public fixed byte accessKey[32];
            public fixed byte macSecret[32];
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private unsafe struct camod_SignerBackup
        {
            public fixed byte name[64];
            public uint signingLimit;
            public fixed byte signerPublicKey[64];
            public byte isFixed;
            public atcacert_def_s signerCertDef;
            public fixed byte signerCommonName[65];
            public atcacert_def_s deviceCertDef;
            public fixed byte deviceCommonName[65];
        }

        private unsafe struct camod_BasicSignerConfig
        {
            public fixed byte name[64];
            public fixed byte signingPassword[32];
            /// <summary>
            /// Each template pointer is paired with a size. UnmanagedCopyBasicSignerConfig sets
            /// that size to the template's maximum size, not to the length of the managed template.
            /// </summary>
            public byte * signerCertTemplate;
            public int signerCertTemplateSize;
            public fixed byte signerCommonName[60];
            public byte signerExpireYears;
            public byte * deviceCertTemplate;
            public int deviceCertTemplateSize;
            public fixed byte deviceCommonName[65];
            public byte deviceExpireYears;
        }

        private unsafe struct camod_HCFileBuffers
        {
            /// <summary>
            /// The three pointers refer to zeroed native buffers from AllocHCFileBuffers, which the
            /// native call writes its text into.
            /// </summary>
            public sbyte * fileName;
            public sbyte * hFileContents;
            public sbyte * cFileContents;
        }

        private unsafe struct camod_Messages
        {
            /// <summary>
            /// warnings and errors each point to an array of MaxMessageCount string pointers
            /// allocated in SignerParseBackup, with a count beside each array.
            /// </summary>
            public sbyte ** warnings;
            public uint warningsCount;
            public sbyte ** errors;
            public uint errorsCount;
        }

        // The root structs are declared only as far as their copy helpers read them; the native
        // side fills them.
#pragma warning disable CS0649
        private unsafe struct camod_RootFirstConfig
        {
            public fixed byte name[64];
            public ushort certSize;
        }

        private unsafe struct camod_RootConfig
        {
            public fixed byte name[64];
            public ushort certSize;
        }

        private unsafe struct camod_RootModuleInfo
        {
            public fixed byte moduleId[64];
            public fixed byte signingPublicKey[64];
            public fixed byte signerModuleAccessKey[32];
            public fixed byte signerModuleMacSecret[32];
            public uint signingLimit;
            public uint signingCount;
            public byte rootIndex;
            public fixed byte name[64];
            public ushort certSize;
        }

        private unsafe struct camod_RootLogEntry
        {
            public uint signTimePosix;
            public fixed byte publicKey[64];
        }
#pragma warning restore CS0649

        #endregion

        #region Native imports

        /// <summary>
        /// A ref uint is passed as a pointer, so the native side writes straight into the caller's
        /// variable.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern int camod_GetNumModules(ref uint numRootModules, ref uint numSignerModules);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetRootModules(camod_Module * modules, ref uint numModules);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetSignerModules(camod_Module * modules, ref uint numModules);

        /// <summary>
        /// Every call from here on takes camod_Module pointers built by UnmanagedCopyModule from
        /// the managed Module objects.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetRemainingSigningCount(camod_Module * signer, ref uint count);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_InitSignerModule(camod_Module * signer, uint signingLimit);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetDefaultSignerConfig(camod_Module * signer, camod_Module * root, camod_BasicSignerConfig * basic, camod_SignerModuleConfig * config);

        /// <summary>
        /// The password string is marshalled with the default CharSet, as a NUL-terminated narrow
        /// string for the duration of the call.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetCustomSignerConfig(camod_Module * signer, camod_Module * root, camod_SignerBackup * backup, string password, camod_SignerModuleConfig * config);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_ConfigSignerModule(camod_Module * signer, camod_SignerModuleConfig * config, byte * signerCert, uint signerCertSize);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_ChangeSignerPassword(camod_Module * signer, camod_Module * root, string password);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetSignerBackupSize(camod_Module * signer, ref uint size);

        /// <summary>
        /// size is passed in as the room in buffer and comes back as the number of bytes the native
        /// side reports.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GenerateSignerBackup(camod_Module * signer, byte * buffer, ref uint size);

        /// <summary>
        /// data is the raw backup as signed bytes, with size as its byte length.
        /// </summary>
        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_SignerParseBackup(sbyte * data, uint size, camod_SignerBackup * backup, camod_Messages * messages);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetSignerCert(camod_Module * signer, byte * cert, ref uint size);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetProvisionDataFromRoot(camod_Module * signer, camod_Module * root, camod_HCFileBuffers * buffers);

        [DllImport(NativeLibraryName)]
        private static extern unsafe int camod_GetCertDefData(camod_Module * signer, camod_HCFileBuffers * certDef, camod_HCFileBuffers * appPublicKey);

        #endregion

        #region Public calls

        // Counts the connected root and signer modules.
        public static int GetNumModules(ref uint numRootModules, ref uint numSignerModules)
        {
            // Only uints are involved here, so no struct copying is needed.
            return camod_GetNumModules(ref numRootModules, ref numSignerModules);
        }

        // Fills at most numModules entries and sets numModules to the count filled.
        public static int GetRootModules(Module[] modules, ref uint numModules)
        {
            return GetModules(modules, ref numModules, ModuleType.MODTYPE_ROOT);
        }

        /// <summary>
        /// Same contract as GetRootModules, but for the signer module list.
        /// </summary>
        public static int GetSignerModules(Module[] modules, ref uint numModules)
        {
            return GetModules(modules, ref numModules, ModuleType.MODTYPE_SIGNER);
        }

        public static unsafe int GetRemainingSigningCount(Module signer, ref uint count)
        {
            camod_Module caSigner = default;
            // The module is copied into a zeroed stack struct. The native call runs only if that
            // copy succeeded; otherwise count is left as the caller passed it.
            int status = UnmanagedCopyModule(signer, &caSigner);

            if (status == CAModuleError.CAMod_E_Success)
            {
                status = camod_GetRemainingSigningCount(&caSigner, ref count);
            }
            return status;
        }

        // Initialises a new signer with its signing limit; the module's new status is copied back
        // into signer.
        public static unsafe int InitSignerModule(Module signer, uint signingLimit)
        {
            camod_Module caSigner = default;
            int status = UnmanagedCopyModule(signer, &caSigner);

            if (status == CAModuleError.CAMod_E_Success)
            {
                status = camod_InitSignerModule(&caSigner, signingLimit);
            }
            if (status == CAModuleError.CAMod_E_Success)
            {
                // The native struct is copied back so the caller's Module shows any fields the
                // native call changed, such as status.
                status = ManagedCopyModule(&caSigner, signer);
            }
            return status;
        }

        public static unsafe int GetDefaultSignerConfig(Module signer, Module root, BasicSignerConfig basic, SignerModuleConfig config)
        {
            // The using block keeps every native buffer alive through the native call and the copy
            // back, and frees all of them once the status is known.
            using (NativeBuffers native = new NativeBuffers())
            {
                camod_Module caSigner = default;
                camod_Module caRoot = default;
                camod_BasicSignerConfig caBasic = default;
                camod_SignerModuleConfig caConfig = default;
                int status = UnmanagedCopyModules(signer, &caSigner, root, &caRoot);

                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = UnmanagedCopyBasicSignerConfig(basic, &caBasic, native);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    // Both certificate definitions get element and template room before the call,
                    // because the native side writes into that memory.
                    AllocAtcaCertDef(&caConfig.signerCertDef, native);
                    AllocAtcaCertDef(&caConfig.deviceCertDef, native);
                    status = camod_GetDefaultSignerConfig(&caSigner, &caRoot, &caBasic, &caConfig);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    // The result must be read here, inside the using block, since caConfig's
                    // pointers refer to buffers freed at its end.
                    status = ManagedCopySignerModuleConfig(&caConfig, config);
                }
                return status;
            }
        }

        // As GetDefaultSignerConfig, with the name and certificate definitions of a backup.
        public static unsafe int GetCustomSignerConfig(Module signer, Module root, SignerBackup backup, string password, SignerModuleConfig config)
        {
            using (NativeBuffers native = new NativeBuffers())
            {
                camod_Module caSigner = default;
                camod_Module caRoot = default;
                camod_SignerBackup caBackup = default;
                camod_SignerModuleConfig caConfig = default;
                int status = UnmanagedCopyModules(signer, &caSigner, root, &caRoot);

                if (status == CAModuleError.CAMod_E_Success)
                {
                    // Copying the backup allocates its own certificate definition buffers from the
                    // same NativeBuffers.
                    status = UnmanagedCopySignerBackup(backup, &caBackup, native);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    AllocAtcaCertDef(&caConfig.signerCertDef, native);
                    AllocAtcaCertDef(&caConfig.deviceCertDef, native);
                    status = camod_GetCustomSignerConfig(&caSigner, &caRoot, &caBackup, password, &caConfig);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = ManagedCopySignerModuleConfig(&caConfig, config);
                }
                return status;
            }
        }

        // Writes the configuration to an initialised signer. A null signerCert lets the module
        // make its own certificate. The module's new status is copied back into signer.
        public static unsafe int ConfigSignerModule(Module signer, SignerModuleConfig config, byte[] signerCert)
        {
            using (NativeBuffers native = new NativeBuffers())
            {
                camod_Module caSigner = default;
                camod_SignerModuleConfig caConfig = default;
                int status = UnmanagedCopyModule(signer, &caSigner);

                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = UnmanagedCopySignerModuleConfig(config, &caConfig, native);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    // fixed on a null or empty array gives a null pointer, and the length passed
                    // with it is 0 for null.
                    fixed (byte * caCert = signerCert)
                    {
                        status = camod_ConfigSignerModule(&caSigner, &caConfig, caCert, signerCert == null ? 0 : (uint)signerCert.Length);
                    }
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    // Copied back only after a successful configure, so a failure leaves signer
                    // unchanged.
                    status = ManagedCopyModule(&caSigner, signer);
                }
                return status;
            }
        }

        public static unsafe int ChangeSignerPassword(Module signer, Module root, string password)
        {
            camod_Module caSigner = default;
            camod_Module caRoot = default;
            // The root is copied only if the signer copy succeeded.
            int status = UnmanagedCopyModules(signer, &caSigner, root, &caRoot);

            if (status == CAModuleError.CAMod_E_Success)
            {
                status = camod_ChangeSignerPassword(&caSigner, &caRoot, password);
            }
            return status;
        }

        public static unsafe int GetSignerBackupSize(Module signer, ref uint size)
        {
            camod_Module caSigner = default;
            int status = UnmanagedCopyModule(signer, &caSigner);

            if (status == CAModuleError.CAMod_E_Success)
            {
                status = camod_GetSignerBackupSize(&caSigner, ref size);
            }
            return status;
        }

        // Writes the signer's backup into buffer; size gives the room and is set to the backup's
        // length.
        public static unsafe int GenerateSignerBackup(Module signer, byte[] buffer, ref uint size)
        {
            camod_Module caSigner = default;
            int status = UnmanagedCopyModule(signer, &caSigner);

            if (status == CAModuleError.CAMod_E_Success)
            {
                // The room told to the native side is capped at the real array length. For
                // example, size 4096 with a 1024-byte buffer becomes 1024. A null buffer gives 0
                // and a null pointer. A caller can learn the length to allocate from
                // GetSignerBackupSize.
                size = Math.Min(size, buffer == null ? 0 : (uint)buffer.Length);
                fixed (byte * caBuffer = buffer)
                {
                    status = camod_GenerateSignerBackup(&caSigner, caBuffer, ref size);
                }
            }
            return status;
        }

        // Reads a backup into backup; the native warnings and errors go into messages, also when
        // the backup is refused.
        public static unsafe int SignerParseBackup(sbyte[] data, SignerBackup backup, Messages messages)
        {
            using (NativeBuffers native = new NativeBuffers())
            {
                camod_SignerBackup caBackup = default;
                camod_Messages caMessages = default;
                int status;

                // Each array holds MaxMessageCount pointers, so each takes MaxMessageCount × 8
                // bytes on a 64-bit process and × 4 on a 32-bit one; the memory is zeroed by
                // Alloc.
                caMessages.warnings = (sbyte **)native.Alloc(MaxMessageCount * (uint)IntPtr.Size);
                caMessages.errors = (sbyte **)native.Alloc(MaxMessageCount * (uint)IntPtr.Size);
                // The backup's certificate definitions need room before the call, since the parser
                // fills them.
                AllocAtcaCertDef(&caBackup.signerCertDef, native);
                AllocAtcaCertDef(&caBackup.deviceCertDef, native);
                fixed (sbyte * caData = data)
                {
                    // A null data array gives a null pointer and size 0.
                    status = camod_SignerParseBackup(caData, data == null ? 0 : (uint)data.Length, &caBackup, &caMessages);
                }

                // Messages are copied whatever the parse returned, so the caller sees the native
                // reasons for a refused backup.
                int copyStatus = ManagedCopyMessages(&caMessages, messages);
                // A parse failure takes priority over a message copy failure; copyStatus is used
                // only when the parse succeeded.
                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = copyStatus;
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    // The parsed backup is copied only when both the parse and the message copy
                    // succeeded.
                    status = ManagedCopySignerBackup(&caBackup, backup);
                }
                return status;
            }
        }

        // Writes the signer's DER certificate into cert; size gives the room and is set to the
        // certificate's length.
        public static unsafe int GetSignerCert(Module signer, byte[] cert, ref uint size)
        {
            camod_Module caSigner = default;
            int status = UnmanagedCopyModule(signer, &caSigner);

            if (status == CAModuleError.CAMod_E_Success)
            {
                // The same cap as in GenerateSignerBackup: the native side is never told there is
                // more room than cert holds.
                size = Math.Min(size, cert == null ? 0 : (uint)cert.Length);
                fixed (byte * caCert = cert)
                {
                    status = camod_GetSignerCert(&caSigner, caCert, ref size);
                }
            }
            return status;
        }

        // The signer's provisioning data as C source.
        public static unsafe int GetProvisionDataFromRoot(Module signer, Module root, HCFileBuffers buffers)
        {
            using (NativeBuffers native = new NativeBuffers())
            {
                camod_Module caSigner = default;
                camod_Module caRoot = default;
                // The file buffers are allocated before the module copies, but Dispose frees them
                // whichever step fails.
                camod_HCFileBuffers caBuffers = AllocHCFileBuffers(native);
                int status = UnmanagedCopyModules(signer, &caSigner, root, &caRoot);

                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = camod_GetProvisionDataFromRoot(&caSigner, &caRoot, &caBuffers);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = ManagedCopyHCFileBuffers(&caBuffers, buffers);
                }
                return status;
            }
        }

        // The signer's certificate definitions and the app's public key as C source.
        public static unsafe int GetCertDefData(Module signer, HCFileBuffers certDef, HCFileBuffers appPublicKey)
        {
            using (NativeBuffers native = new NativeBuffers())
            {
                camod_Module caSigner = default;
                camod_HCFileBuffers caCertDef = AllocHCFileBuffers(native);
                camod_HCFileBuffers caAppPublicKey = AllocHCFileBuffers(native);
                int status = UnmanagedCopyModule(signer, &caSigner);

                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = camod_GetCertDefData(&caSigner, &caCertDef, &caAppPublicKey);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    // The two outputs are copied in order; if certDef fails to copy, appPublicKey
                    // is not filled.
                    status = ManagedCopyHCFileBuffers(&caCertDef, certDef);
                }
                if (status == CAModuleError.CAMod_E_Success)
                {
                    status = ManagedCopyHCFileBuffers(&caAppPublicKey, appPublicKey);
                }
                return status;
            }
        }

        #endregion

        #region Managed to native copies

        // Native memory handed to the native side for one call, freed when the call is done.
        private sealed class NativeBuffers : IDisposable
        {
            /// <summary>
            /// Every pointer handed out by Alloc, so that Dispose can free each one exactly once.
            /// </summary>
            private readonly List<IntPtr> buffers = new List<IntPtr>();

            public unsafe byte * Alloc(uint size)
            {
                // size is cast to int for AllocHGlobal.
                IntPtr buffer = Marshal.AllocHGlobal((int)size);
                // The new memory is zeroed because the string copies write no terminator and leave
                // unused room as zeros.
                new Span<byte>((void *)buffer, (int)size).Clear();
                buffers.Add(buffer);
                return (byte *)buffer;
            }

            public void Dispose()
            {
                // The list is cleared after freeing, so a second Dispose frees nothing twice.
                foreach (IntPtr buffer in buffers)
                {
                    Marshal.FreeHGlobal(buffer);
                }
                buffers.Clear();
            }
        }

        private static unsafe int GetModules(Module[] modules, ref uint numModules, ModuleType type)
        {
            // A null array is refused before any native call, and numModules is left unchanged.
            if (modules == null)
            {
                return CAModuleError.CAMod_E_Bad_Param;
            }
            // The room given to the native side is the smaller of the caller's count and the array
            // length. For example, numModules 5 with a 3-element array gives 3.
            uint count = Math.Min(numModules, (uint)modules.Length);
            // At least one element is allocated, because fixed on an empty array yields a null
            // pointer; with count 0 the native side still gets a valid address.
            camod_Module[] caModules = new camod_Module[Math.Max(count, 1)];
            int status;

            fixed (camod_Module * caModule = caModules)
            {
                if (type == ModuleType.MODTYPE_ROOT)
                {
                    status = camod_GetRootModules(caModule, ref count);
                }
                else
                {
                    status = camod_GetSignerModules(caModule, ref count);
                }
                // The loop stops at the first failed copy, and that status is returned.
                for (uint i = 0; status == CAModuleError.CAMod_E_Success && i < count; i++)
                {
                    status = ManagedCopyModule(&caModule[i], modules[i]);
                }
            }
            if (status == CAModuleError.CAMod_E_Success)
            {
                // numModules is replaced by the filled count only on success; on any failure it
                // keeps the caller's value.
                numModules = count;
            }
            return status;
        }

        // Copies a string into a native NUL-terminated buffer of size bytes, cut to fit.
        private static unsafe void UnmanagedCopyString(string text, byte * caText, uint size)
        {
            // A null string copies nothing, so the zeroed buffer reads as an empty string.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? String.Empty);
            // At most size - 1 bytes are copied, so the last byte keeps its zero as the
            // terminator. For example, a 70-byte UTF-8 name into a 64-byte field copies 63 bytes.
            // The buffer must be zeroed beforehand, as default structs and Alloc ensure.
            Marshal.Copy(bytes, 0, (IntPtr)caText, (int)Math.Min((uint)bytes.Length, size - 1));
        }

        // Copies at most size bytes into a native buffer.
        private static unsafe void UnmanagedCopyBytes(byte[] bytes, byte * caBytes, uint size)
        {
            if (bytes != null)
            {
                // A null array copies nothing. A shorter array fills only its own length: 5 bytes
                // into a 9-byte field leaves the last 4 at zero.
                Marshal.Copy(bytes, 0, (IntPtr)caBytes, (int)Math.Min((uint)bytes.Length, size));
            }
        }

        // Copies a managed module into a native module.
        private static unsafe int UnmanagedCopyModule(Module module, camod_Module * caModule)
        {
            // Either argument being null gives CAMod_E_Bad_Param and writes nothing.
            if ((module != null) && (caModule != null))
            {
                UnmanagedCopyBytes(module.moduleSN, caModule->moduleSN, SerialNumberSize);
                UnmanagedCopyString(module.version, caModule->version, VersionSize);
                caModule->type = (int)module.type;
                caModule->status = (int)module.status;
                UnmanagedCopyString(module.name, caModule->name, NameSize);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        private static unsafe int UnmanagedCopyModules(Module signer, camod_Module * caSigner, Module root, camod_Module * caRoot)
        {
            // The root is copied only when the signer copy succeeded, so the first failure decides
            // the code.
            int status = UnmanagedCopyModule(signer, caSigner);
            if (status == CAModuleError.CAMod_E_Success)
            {
                status = UnmanagedCopyModule(root, caRoot);
            }
            return status;
        }

        // Gives a native certificate definition room for the most elements and the largest
        // template, so the native side can also fill it.
        private static unsafe void AllocAtcaCertDef(atcacert_def_s * caCert, NativeBuffers native)
        {
            // Each element takes sizeof(atcacert_cert_element_s), which is 30 bytes packed, so
            // this reserves MaxAdditionalCertElementSize × 30 bytes.
            caCert->cert_elements = (atcacert_cert_element_s *)native.Alloc(MaxAdditionalCertElementSize * (uint)sizeof(atcacert_cert_element_s));
            caCert->cert_template = native.Alloc(MaxCertificateSize);
        }

        // Copies an internal Certificate Definition into a native Certificate Definition.
        private static unsafe int UnmanagedCopyAtcaCertDef(AtcaCertDef cert, atcacert_def_s * caCert, NativeBuffers native)
        {
            // A null definition or target returns CAMod_E_Bad_Param before anything is allocated
            // or written.
            if ((cert == null) || (caCert == null))
            {
                return CAModuleError.CAMod_E_Bad_Param;
            }
            // The element and template buffers are set up first, since the loop and the template
            // copy below write through those pointers.
            AllocAtcaCertDef(caCert, native);
            caCert->type = (int)cert.type;
            caCert->template_id = cert.templateId;
            caCert->chain_id = cert.chainId;
            caCert->private_key_slot = cert.privateKeySlot;
            caCert->sn_source = (int)cert.snSource;
            caCert->issue_date_format = (int)cert.issueDateFormat;
            caCert->expire_date_format = (int)cert.expireDateFormat;
            caCert->expire_years = cert.expireYears;
            // Sub-copy results are OR-ed together, so copying goes on past a failure. Any nonzero
            // result becomes CAMod_E_Bad_Param at the end, whatever code the helper returned.
            int retVal = UnmanagedCopyAtcaCertDeviceLoc(cert.certSnDeviceLocation, &caCert->cert_sn_dev_loc);
            retVal |= UnmanagedCopyAtcaCertCertLoc(cert.tbsCertLocation, &caCert->tbs_cert_loc);
            retVal |= UnmanagedCopyAtcaCertDeviceLoc(cert.publicKeyDeviceLocation, &caCert->public_key_dev_loc);
            retVal |= UnmanagedCopyAtcaCertDeviceLoc(cert.compressedCertDeviceLocation, &caCert->comp_cert_dev_loc);
            for (int i = 0; i < MaxStandardCertElementSize; i++)
            {
                // The 16 ushorts are viewed as pairs of offset and count. Pointer arithmetic on
                // atcacert_cert_loc_s steps 4 bytes, so element i covers ushorts 2i and 2i + 1.
                retVal |= UnmanagedCopyAtcaCertCertLoc(cert.standardCertElements[i], (atcacert_cert_loc_s *)caCert->std_cert_elements + i);
            }
            // The elements go up to the room the native side has for them.
            int count = Math.Min(Math.Min(cert.certElementsCount, cert.certElements.Length), (int)MaxAdditionalCertElementSize);
            // For example, certElementsCount 5 with a 3-entry certElements array copies 3 elements
            // and stores 3 as the count.
            for (int i = 0; i < count; i++)
            {
                atcacert_cert_element_s * caElement = caCert->cert_elements + i;
                // The id is cut to 15 bytes plus the zero terminator.
                UnmanagedCopyString(cert.certElements[i].id, caElement->id, 16);
                retVal |= UnmanagedCopyAtcaCertDeviceLoc(cert.certElements[i].deviceLocation, &caElement->device_loc);
                retVal |= UnmanagedCopyAtcaCertCertLoc(cert.certElements[i].certLocation, &caElement->cert_loc);
            }
            // count never exceeds MaxAdditionalCertElementSize, so this byte holds the number
            // actually copied.
            caCert->cert_elements_count = (byte)count;
            caCert->cert_template_size = cert.certTemplateSize;
            // A template larger than MaxCertificateSize gets its own buffer; the smaller buffer
            // from AllocAtcaCertDef stays in the list and is still freed.
            if (cert.certTemplateSize > MaxCertificateSize)
            {
                caCert->cert_template = native.Alloc(cert.certTemplateSize);
            }
            // Exactly certTemplateSize bytes are read from certTemplate, so that array must hold
            // at least that many.
            Marshal.Copy(cert.certTemplate, 0, (IntPtr)caCert->cert_template, cert.certTemplateSize);
            return retVal == 0 ? 0 : CAModuleError.CAMod_E_Bad_Param;
        }

        // Copies the managed basic signer config into a native one, field by field.
        private static unsafe int UnmanagedCopyBasicSignerConfig(BasicSignerConfig config, camod_BasicSignerConfig * caConfig, NativeBuffers native)
        {
            if ((config != null) && (caConfig != null))
            {
                UnmanagedCopyString(config.name, caConfig->name, NameSize);
                UnmanagedCopyString(config.signingPassword, caConfig->signingPassword, SigningPasswordSize);
                // The native side is told the maximum size. For example, a 500-byte template with
                // a maximum of 1024 gives a 1024-byte buffer holding 500 template bytes followed
                // by 524 zeros.
                caConfig->signerCertTemplateSize = (int)config.signerCertTemplateMaxSize;
                caConfig->signerCertTemplate = native.Alloc(config.signerCertTemplateMaxSize);
                UnmanagedCopyBytes(config.signerCertTemplate, caConfig->signerCertTemplate, config.signerCertTemplateMaxSize);
                UnmanagedCopyString(config.signerCommonName, caConfig->signerCommonName, SignerCommonNameSize);
                caConfig->signerExpireYears = config.signerExpireYears;
                caConfig->deviceCertTemplateSize = (int)config.deviceCertTemplateMaxSize;
                caConfig->deviceCertTemplate = native.Alloc(config.deviceCertTemplateMaxSize);
                UnmanagedCopyBytes(config.deviceCertTemplate, caConfig->deviceCertTemplate, config.deviceCertTemplateMaxSize);
                UnmanagedCopyString(config.deviceCommonName, caConfig->deviceCommonName, DeviceCommonNameSize);
                caConfig->deviceExpireYears = config.deviceExpireYears;
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // Copies the managed signer config into a native signer config.
        private static unsafe int UnmanagedCopySignerModuleConfig(SignerModuleConfig config, camod_SignerModuleConfig * caConfig, NativeBuffers native)
        {
            if ((config != null) && (caConfig != null))
            {
                // Strings are cut to their field size less one, and byte arrays to their field
                // size. Null values leave the field zeroed.
                UnmanagedCopyString(config.name, caConfig->name, NameSize);
                UnmanagedCopyBytes(config.signerId, caConfig->signerId, SignerIdSize);
                UnmanagedCopyBytes(config.rootId, caConfig->rootId, RootIdSize);
                UnmanagedCopyBytes(config.rootSN, caConfig->rootSN, SerialNumberSize);
                UnmanagedCopyBytes(config.caPublicKey, caConfig->caPublicKey, PublicKeySize);
                UnmanagedCopyString(config.signingPassword, caConfig->signingPassword, SigningPasswordSize);
                UnmanagedCopyBytes(config.accessKey, caConfig->accessKey, AccessKeySize);
                UnmanagedCopyBytes(config.macSecret, caConfig->macSecret, MacSecretSize);
                // The device definition is copied only if the signer definition succeeded, and the
                // first failing code is returned.
                int retVal = UnmanagedCopyAtcaCertDef(config.signerCertDefinition, &caConfig->signerCertDef, native);
                if (retVal != 0)
                {
                    return retVal;
                }
                return UnmanagedCopyAtcaCertDef(config.deviceCertDefinition, &caConfig->deviceCertDef, native);
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // Copies the managed signer backup into a native signer backup.
        private static unsafe int UnmanagedCopySignerBackup(SignerBackup backup, camod_SignerBackup * caBackup, NativeBuffers native)
        {
            if ((backup != null) && (caBackup != null))
            {
                UnmanagedCopyString(backup.name, caBackup->name, NameSize);
                // signingLimit and isFixed are plain values copied as they are.
                caBackup->signingLimit = backup.signingLimit;
                UnmanagedCopyBytes(backup.signerPublicKey, caBackup->signerPublicKey, PublicKeySize);
                caBackup->isFixed = backup.isFixed;
                // Both common names take 65 bytes in the native backup.
                UnmanagedCopyString(backup.signerCommonName, caBackup->signerCommonName, DeviceCommonNameSize);
                UnmanagedCopyString(backup.deviceCommonName, caBackup->deviceCommonName, DeviceCommonNameSize);
                // The same order as in UnmanagedCopySignerModuleConfig: the device definition is
                // copied only after the signer definition succeeds.
                int retVal = UnmanagedCopyAtcaCertDef(backup.signerCertDefinition, &caBackup->signerCertDef, native);
                if (retVal != 0)
                {
                    return retVal;
                }
                return UnmanagedCopyAtcaCertDef(backup.deviceCertDefinition, &caBackup->deviceCertDef, native);
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // Native file buffers of MaxFileNameSize and MaxFileContentsSize for the native side to
        // fill.
        private static unsafe camod_HCFileBuffers AllocHCFileBuffers(NativeBuffers native)
        {
            camod_HCFileBuffers caBuffers;
            // The file name gets MaxFileNameSize bytes, and each contents buffer gets
            // MaxFileContentsSize. All three are zeroed and freed with native.
            caBuffers.fileName = (sbyte *)native.Alloc(MaxFileNameSize);
            caBuffers.hFileContents = (sbyte *)native.Alloc(MaxFileContentsSize);
            caBuffers.cFileContents = (sbyte *)native.Alloc(MaxFileContentsSize);
            return caBuffers;
        }

        #endregion
    }
}
