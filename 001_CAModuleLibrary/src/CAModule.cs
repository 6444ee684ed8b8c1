using System;
using System.Runtime.InteropServices;

namespace CAModuleLibrary
{
    /// <summary>
    /// A wrapper class around a native CA module.
    /// </summary>
    public partial class CAModule
    {
        // Message buffer, file contents and file name sizes.
        public static uint MaxCertificateSize = 8192;               // Max size of a written certificate.
        public static uint MaxStandardCertElementSize = 8;          // Max standard cert elements size.
        public static uint MaxAdditionalCertElementSize = 16;       // Max additional cert elements size.
        public static uint MaxSignerConfigurationXmlSize = 16384;   // Max size of a signer configuration XML document.
        public static uint MaxFileNameSize = 260;                   // Max size of the file name for writing an .h/.c file.
        public static uint MaxFileContentsSize = 16384;             // Max size of the contents of an .h/.c file.
        public static uint MaxMessageBufferSize = 32768;            // Max size of an internal message buffer.

        public static uint MaxExpirationYears = 31;     // Max years in an expiration definition.
        public static uint MaxPasswordSize = 31;        // Max password size.

        /// <summary>
        /// 0x1FFFFF is 2,097,151, the default signing limit of a signer backup.
        /// </summary>
        public static uint MaxSigningLimit = 0x1FFFFF;
        public static uint MaxMessageCount = 64;
        public static uint NameSize = 64;
        public static uint SerialNumberSize = 9;
        public static uint VersionSize = 64;
        public static uint PrivateKeySize = 32;
        public static uint PublicKeySize = 64;
        public static uint SignatureSize = 64;
        public static uint SigningKeySize = 32;
        public static uint AccessKeySize = 32;
        public static uint MacSecretSize = 32;
        public static uint ElementIdSize = 16;
        public static uint RootIdSize = 64;
        public static uint DeviceCommonNameSize = 65;
        public static uint SignerIdSize = 2;
        public static uint SignerCommonNameSize = 60;
        public static uint SigningPasswordSize = 32;

        // This is the encompassing module class that holds the module type,
        // serial contents of its root certificate, version number of the
        // library it is using, and the initialization status.
        // From the CAModule.
        public class Module
        {
            // Name of the module.
            public string name; // Size = NAME_SIZE

            // Serial number of the root certificate.
            public byte[] moduleSN; //Size = SERIAL_NUMBER_SIZE

            // Version number of the cryptoauthlib/lib/cal version that the module
            // was built with.
            public string version; // Size = VERSION_SIZE

            // Type enumeration, either ROOT or SIGNER.
            public ModuleType type;

            // Status enumeration, either UNINITIALIZED, INITIALIZED or
            // CONFIGURED.
            public ModuleStatus status;

            // Copy constructor
            public Module(Module rhs)
            {
                name = rhs.name;
                moduleSN = rhs.moduleSN;
                version = rhs.version;
                type = rhs.type;
                status = rhs.status;
            }

            // Constructor that fills in the defaults.
            public Module()
            {
                type = ModuleType.MODTYPE_ROOT;
                status = ModuleStatus.MODSTAT_UNINITIALIZED;
                name = String.Empty;
                version = String.Empty;
                // The serial array is sized to SerialNumberSize (9), the exact length the copy
                // helper writes.
                moduleSN = new byte[SerialNumberSize];
            }
        }
        // Copies a native module into a managed module.
        private static unsafe int ManagedCopyModule(camod_Module * caModule, Module module)
        {
            char[] trimChars = { '\0' };
            // Returns 0 on success and CAMod_E_Bad_Param when either the native pointer or the
            // managed target is null; the same codes are used by every copy helper below.
            if ((caModule != null) && (module != null))
            {
                // PtrToStringAnsi stops at the first NUL, so the native name must be NUL-terminated
                // within its buffer.
                module.name = Marshal.PtrToStringAnsi((IntPtr)caModule->name);
                module.name.TrimEnd(trimChars);
                Marshal.Copy((IntPtr)caModule->moduleSN, module.moduleSN, 0, (int)SerialNumberSize);
                module.version = Marshal.PtrToStringAnsi((IntPtr)caModule->version);
                module.version.TrimEnd(trimChars);
                module.type = (ModuleType)caModule->type;
                module.status = (ModuleStatus)caModule->status;
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // This is the encompassing certificate class that holds the configuration of a root.
        // From the CAModule.
        public class RootFirstConfig
        {
            // Name of the module.
            public string name;

            // Size, in bytes, of the of the x509 certificate contents.
            public ushort certSize;

            // X509 certificate contents, DER format certificate.
            public byte[] cert;

            // Copy constructor
            public RootFirstConfig(RootFirstConfig rhs)
            {
                name = rhs.name;
                certSize = rhs.certSize;
                cert = rhs.cert;
            }

            // Constructor that fills in the defaults.
            public RootFirstConfig()
            {
                certSize = 0;
                name = String.Empty;
                // The certificate buffer is preallocated at full size so copies of any length up
                // to 8192 fit without reallocation.
                cert = new byte[MaxCertificateSize];
            }
        }
        // Copies the native root first configuration into a managed root first configuration.
        private static unsafe int ManagedCopyRootFirstConfig(camod_RootFirstConfig * caConfig, RootFirstConfig config)
        {
            char[] trimChars = { '\0' };
            if ((caConfig != null) && (config != null))
            {
                // Copy from the CA module first configuration to managed root configuration.
                config.name = Marshal.PtrToStringAnsi((IntPtr)caConfig);
                config.name.TrimEnd(trimChars);
                config.certSize = caConfig->certSize;
                // The native name takes the first 64 bytes and the ushort certSize the next 2, so
                // the certificate bytes start at 64 + 2 = 66; certSize must not exceed the managed
                // cert array (MaxCertificateSize, 8192) or Marshal.Copy throws.
                Marshal.Copy(new IntPtr((byte *)caConfig + 66 /* Offset to cert */), config.cert, 0, config.certSize);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }


        // This is the encompassing certificate class that holds the configuration of a root.
        // From the CAModule.
        public class RootConfig
        {
            // Name of the module.
            public string name;

            // Size, in bytes, of the of the x509 certificate contents.
            public ushort certSize;

            // X509 certificate contents, DER format certificate.
            public byte[] cert;

            // The 32-byte ECDSA private key for signing.
            public byte[] signingKey;

            // Signer module access key used for Signer module authorization
            public byte[] signerModuleAccessKey;

            // Signer module MAC secret used for account signing response verification
            public byte[] signerModuleMacSecret;

            // Copy constructor
            public RootConfig(RootConfig rhs)
            {
                name = rhs.name;
                certSize = rhs.certSize;
                cert = rhs.cert;
                signingKey = rhs.signingKey;
                signerModuleAccessKey = rhs.signerModuleAccessKey;
                signerModuleMacSecret = rhs.signerModuleMacSecret;
            }

            // Constructor that fills in the defaults.
            public RootConfig()
            {
                certSize = 0;
                name = String.Empty;
                cert = new byte[MaxCertificateSize];
                signingKey = new byte[SigningKeySize];
                signerModuleAccessKey = new byte[AccessKeySize];
                signerModuleMacSecret = new byte[MacSecretSize];
            }
        }
        // Copies the native root configuration into a managed root configuration.
        private static unsafe int ManagedCopyRootConfig(camod_RootConfig * caConfig, RootConfig config)
        {
            char[] trimChars = { '\0' };
            if ((caConfig != null) && (config != null))
            {
                // Copy from the CA module configuration to managed root configuration.
                config.name = Marshal.PtrToStringAnsi((IntPtr)caConfig);
                config.name.TrimEnd(trimChars);
                config.certSize = caConfig->certSize;
                Marshal.Copy(new IntPtr((byte *)caConfig + 66 /* Offset to cert */), config.cert, 0, config.certSize);
                // Offset 1090 is the cert offset 66 plus a 1024-byte native certificate buffer;
                // each following key is 32 bytes, so the access key is at 1090 + 32 = 1122 and the
                // MAC secret at 1122 + 32 = 1154.
                Marshal.Copy(new IntPtr((byte *)caConfig + 1090 /* Offset to encrypted signing key */), config.signingKey, 0, config.signingKey.Length);
                Marshal.Copy(new IntPtr((byte *)caConfig + 1122 /* Offset to signer module access key */), config.signerModuleAccessKey, 0, config.signerModuleAccessKey.Length);
                Marshal.Copy(new IntPtr((byte *)caConfig + 1154 /* Offset to signer module MAC secret */), config.signerModuleMacSecret, 0, config.signerModuleMacSecret.Length);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }


        // This is the structure that contains the information about a root CA module,
        // including its certificate.
        // From the CAModule.
        public class RootModuleInfo
        {
            // Device unique 64-byte module ID.
            public byte[] moduleId;

            // Public key used in the X509 certificate for the module.
            public byte[] signingPublicKey;

            // Signer module access key used for Signer module authorization
            public byte[] signerModuleAccessKey;

            // Signer module MAC secret used for account signing response verification
            public byte[] signerModuleMacSecret;

            // Maximum number of times the module is allowed to sign something.
            public uint signingLimit;

            // Count that indicates how many times the module has currently signed something.
            public uint signingCount;

            // The index value of the root, so that it can be kept track of by index value.
            public byte rootIndex;

            // Name of the module.
            public string name;

            // Size, in bytes, of the of the x509 certificate contents.
            public ushort certSize;

            // X509 certificate contents in PEM format "-----BEGIN CERTIFICATE-----\n<contents>\n-----END CERTIFICATE-----\n".
            public byte[] cert;

            // Copy constructor
            public RootModuleInfo(RootModuleInfo rhs)
            {
                moduleId = rhs.moduleId;
                signingPublicKey = rhs.signingPublicKey;
                signerModuleAccessKey = rhs.signerModuleAccessKey;
                signerModuleMacSecret = rhs.signerModuleMacSecret;
                signingLimit = rhs.signingLimit;
                signingCount = rhs.signingCount;
                rootIndex = rhs.rootIndex;
                name = rhs.name;
                certSize = rhs.certSize;
                cert = rhs.cert;
            }

            // Constructor that fills in the defaults.
            public RootModuleInfo()
            {
                signingLimit = 0;
                signingCount = 0;
                rootIndex = 0;
                certSize = 0;
                moduleId = new byte[RootIdSize];
                signingPublicKey = new byte[PublicKeySize];
                signerModuleAccessKey = new byte[AccessKeySize];
                signerModuleMacSecret = new byte[MacSecretSize];
                name = String.Empty;
                cert = new byte[MaxCertificateSize];
            }
        }
        // Copies the native root module info into a managed root module info.
        private static unsafe int ManagedCopyRootModuleInfo(camod_RootModuleInfo * caInfo, RootModuleInfo info)
        {
            char[] trimChars = { '\0' };
            if ((caInfo != null) && (info != null))
            {
                // Copy from the CA module entry to the managed module info.
                Marshal.Copy(new IntPtr(caInfo), info.moduleId, 0, info.moduleId.Length);
                Marshal.Copy((IntPtr)caInfo->signingPublicKey, info.signingPublicKey, 0, info.signingPublicKey.Length);
                Marshal.Copy((IntPtr)caInfo->signerModuleAccessKey, info.signerModuleAccessKey, 0, info.signerModuleAccessKey.Length);
                Marshal.Copy((IntPtr)caInfo->signerModuleMacSecret, info.signerModuleMacSecret, 0, info.signerModuleMacSecret.Length);
                info.signingLimit = caInfo->signingLimit;
                info.signingCount = caInfo->signingCount;
                info.rootIndex = caInfo->rootIndex;
                info.name = Marshal.PtrToStringAnsi((IntPtr)caInfo->name);
                info.name.TrimEnd(trimChars);
                info.certSize = caInfo->certSize;
                // certSize comes straight from native memory and is used as the copy length, so it
                // must not exceed the managed cert array of MaxCertificateSize bytes. The cert
                // bytes begin at 268, after the 2-byte certSize at 266.
                Marshal.Copy(new IntPtr((byte *)caInfo + 268 /* Offset to cert */), info.cert, 0, info.certSize);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }



        // The log entry structure.  Each log entry is entered when there is
        // a successful signing of an account certificate template.  Specifically,
        // this consists of the time of the signing, plus a public key (the
        // signer module device's) and the signing public key from what was
        // used for the CA root module and was entered into the PC XML field.
        // All of the fields are sent in big endian byte order.
        public class RootLogEntry
        {
            // The 32-bit positive integer system time in seconds from the epoch, 00:00:00 UTC, 1970-01-01
            public uint signTimePosix;

            // The 64-byte public ECDSA key of the signer module.
            public byte[] publicKey;

            // Copy constructor
            public RootLogEntry(RootLogEntry rhs)
            {
                signTimePosix = rhs.signTimePosix;
                publicKey = rhs.publicKey;
            }

            // Constructor that fills in the defaults.
            public RootLogEntry()
            {
                signTimePosix = 0;
                publicKey = new byte[PublicKeySize];
            }
        }

        // Copies a native root log entry into a managed root log entry.
        private static unsafe int ManagedCopyRootLogEntry(camod_RootLogEntry * caEntry, RootLogEntry entry)
        {
            if ((caEntry != null) && (entry != null))
            {
                // Copy from the CA module entry to the managed entry.
                entry.signTimePosix = caEntry->signTimePosix;
                Marshal.Copy((IntPtr)caEntry->publicKey, entry.publicKey, 0, entry.publicKey.Length);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        public enum ModuleType
        {
            /// <summary>
            /// Values mirror the native integers read at offset 76, so they must not be renumbered.
            /// </summary>
            MODTYPE_ROOT = 0,
            MODTYPE_SIGNER = 1
        }
        public enum ModuleStatus
        {
            /// <summary>
            /// Values mirror the native integers read at offset 80.
            /// </summary>
            MODSTAT_UNINITIALIZED = 0,
            MODSTAT_INITIALIZED = 1,
            MODSTAT_CONFIGURED = 2
        }




        public class AtcaCertDeviceLoc
        {
            public AtcaCertDeviceZone zone;  /**< Device zone containing the element. */
            public byte slot;                /**< Slot, if the zone is data (ignored otherwise). */
            public byte isGenKey;            /**< Key is generated on the device. Writing must be disabled. */
            public ushort offset;            /**< Byte offset of certificate element. */
            public ushort count;             /**< Number of bytes of the element on the device. */

            // Copy constructor
            public AtcaCertDeviceLoc(AtcaCertDeviceLoc rhs)
            {
                zone = rhs.zone;
                slot = rhs.slot;
                isGenKey = rhs.isGenKey;
                offset = rhs.offset;
                count = rhs.count;
            }

            public AtcaCertDeviceLoc()
            {
                zone = AtcaCertDeviceZone.DEVZONE_NONE;
                slot = 0;
                isGenKey = 0;
                offset = 0;
                count = 0;
            }
        };

        // Copies the native atcacert_device_loc_s into a configuration device location.
        private static unsafe int ManagedCopyAtcaCertDeviceLoc(atcacert_device_loc_s * caLocation, AtcaCertDeviceLoc location)
        {
            if ((caLocation != null) && (location != null))
            {
                location.zone = (AtcaCertDeviceZone)caLocation->zone;
                location.slot = caLocation->slot;
                location.isGenKey = caLocation->is_genkey;
                location.offset = caLocation->offset;
                location.count = caLocation->count;
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }
        // Copies the configuration device location into a native atcacert_device_loc_s.
        private static unsafe int UnmanagedCopyAtcaCertDeviceLoc(AtcaCertDeviceLoc location, atcacert_device_loc_s * caLocation)
        {
            if ((location != null) && (caLocation != null))
            {
                caLocation->zone = (int)location.zone;
                caLocation->slot = location.slot;
                caLocation->is_genkey = location.isGenKey;
                caLocation->offset = location.offset;
                caLocation->count = location.count;
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // Defines the location where the certificate components are. Used if that
        // location is in config/preconfigured in the cert_def_t struct.
        public class AtcaCertCertLoc
        {
            public ushort offset; /**< Byte offset of the certificate element. */
            public ushort count;  /**< Number of bytes of the certificate element. */
            
            // Copy constructor
            public AtcaCertCertLoc(AtcaCertCertLoc rhs)
            {
                offset = rhs.offset;
                count = rhs.count;
            }
            // Constructor that fills in the defaults.
            public AtcaCertCertLoc()
            {
                offset = 0;
                count = 0;
            }
        };

        // Copies the native atcacert_cert_loc_s into a configuration certificate location.
        private static unsafe int ManagedCopyAtcaCertCertLoc(atcacert_cert_loc_s * caLocation, AtcaCertCertLoc location)
        {
            if ((caLocation != null) && (location != null))
            {
                location.offset = caLocation->offset;
                location.count = caLocation->count;
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }
        // Copies the configuration certificate location into a native atcacert_cert_loc_s.
        private static unsafe int UnmanagedCopyAtcaCertCertLoc(AtcaCertCertLoc location, atcacert_cert_loc_s * caLocation)
        {
            if ((location != null) && (caLocation != null))
            {
                caLocation->offset = location.offset;
                caLocation->count = location.count;
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        //Regular Certificate Element Defining Structure:
        //  Dynamic element CertElement is ID 16 bytes (offset 0)
        //  atcacert_device_loc_t,   is 10 bytes (next, offset 16)
        //  atcacert_cert_loc_t,     is 4 bytes  (next, offset 26)
        // Total size 30 bytes.
        // This is the certificate element structure that holds the device location
        // and contents of the specific element.
        public class AtcaCertCertElement
        {
            public string id; /**< ID of the certificate element. */   /* Offset 0 - 15 */
            public AtcaCertDeviceLoc deviceLocation; /**< Device location of element used to construct cert (WARN: extern). */   /* Offset 16 - 25 */
            public AtcaCertCertLoc certLocation; /**< Location of element in the certificate. */   /* Offset 26 - 29 */

            // Copy constructor
            public AtcaCertCertElement(AtcaCertCertElement rhs)
            {
                id = rhs.id;
                deviceLocation = rhs.deviceLocation;
                certLocation = rhs.certLocation;
            }
            // Constructor that fills in the defaults.
            public AtcaCertCertElement()
            {
                id = String.Empty;
                deviceLocation = new AtcaCertDeviceLoc();
                certLocation = new AtcaCertCertLoc();
            }
        };

        // Copies a native certificate element into a managed certificate element.
        private static unsafe int ManagedCopyAtcaCertCertElement(atcacert_cert_element_s * caElement, AtcaCertCertElement element)
        {
            int retVal;
            if ((caElement != null) && (element != null))
            {
                char[] trimChars = { '\0' };
                // Copy from the CA module element to an internal element in the internal signer configuration.
                element.id = Marshal.PtrToStringAnsi((IntPtr)caElement);
                element.id.TrimEnd(trimChars);
                retVal = ManagedCopyAtcaCertDeviceLoc(&caElement->device_loc, element.deviceLocation);
                if (retVal != 0)
                {
                    return retVal;
                }
                return ManagedCopyAtcaCertCertLoc(&caElement->cert_loc, element.certLocation);
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }


        // Enumeration for the x509 Certificate
        // Types.
        public enum AtcaCertType
        {
            CERTTYPE_X509 = 0,   // X509 certificate type.
            CERTTYPE_CUSTOM = 1  // Custom cert.
        }
        public enum AtcaCertDateFormat
        {
            DATEFMT_ISO8601_SEP = 0, /**< YYYY-MM-DD'T'hh:mm:ss'Z' */
            DATEFMT_RFC5280_UTC = 1, /**< YYMMDDhhmmss'Z' */
            DATEFMT_POSIX_UINT32_BE = 2, /**< 32-bit positive integer system time in seconds from the epoch 00:00:00 UTC, 1970-01-01 (e.g. 0x00000000 = 1970-01-01T00:00:00) */
            DATEFMT_RFC5280_GEN = 3, /**< YYYYMMDDhhmmss'Z' (time zone Z required) */
        };
        public enum AtcaCertDeviceZone
        {
            DEVZONE_CONFIG = 0,  /**< Devices */
            DEVZONE_OTP = 1,
            DEVZONE_DATA = 2,
            /// <summary>
            /// Value 7 marks an unused zone; the default device location uses it.
            /// </summary>
            DEVZONE_NONE = 7    /**< Use to specify that there are no elements of this zone. */
        };
        public enum AtcaCertSNSource
        {
            SNSRC_STORED = 0,            /**< Constant value from definition. */
            /// <summary>
            /// Values 1-7 are not defined here, so a native value in that range casts to an unnamed
            /// enum value.
            /// </summary>
            SNSRC_DEVICE_SN = 8,         /**< Device serial number. */
            SNSRC_SIGNER_ID = 9,         /**< Signer device type and ID per JEDEC JEP-106. */
            SNSRC_PUB_KEY_HASH = 10,     /**< Truncated SHA256 hash of certificate subject public key. */
            SNSRC_DEVICE_SN_HASH = 11,   /**< Truncated SHA256 hash of device SN. */
            SNSRC_PUB_KEY_HASH_POS = 12, /**< Positive integer certificate SN from subject public key hash. */
            SNSRC_DEVICE_SN_HASH_POS = 13,/**< Positive integer certificate SN from device SN hash. */
            SNSRC_PUB_KEY_HASH_RAW = 14, /**< Complete SHA256 hash of certificate subject public key. */
            SNSRC_DEVICE_SN_HASH_RAW = 15,/**< Complete SHA256 hash of device SN hash. */
        }

        // This is the Certificate Definition structure
        public class AtcaCertDef
        {
            public AtcaCertType type;                         /**< Certificate type. */
            public byte templateId;                        /**< Device certificate template being used (for identification purposes only, unrelated to certificate content). */
            public byte chainId;                           /**< Device certificate chain being used (for identification purposes only, unrelated to certificate content). */
            public byte privateKeySlot;                    /**< Slot containing the private key making the certificate public key (for m_validation purposes only, unrelated to certificate content). */
            public AtcaCertSNSource snSource;                     /**< Source of the certificate serial number. */
            public AtcaCertDeviceLoc certSnDeviceLocation;          /**< Device location of src if saved on the device. Only used when snSource is SNSRC_DEVICE_SN or SNSRC_STORED. */
            public AtcaCertDateFormat issueDateFormat;                  /**< Certificate issue (start) date format. */
            public AtcaCertDateFormat expireDateFormat;                 /**< Certificate expire date foramt. */
            public AtcaCertCertLoc tbsCertLocation;                /**< Where the certificate portion that should be signed is in the certificate template. */
            public byte expireYears;                      /**< Number of years the certificate is valid from issue date or 0 when expire date is set to zero. */
            public AtcaCertDeviceLoc publicKeyDeviceLocation;                 /**< Device location of the public key. */
            public AtcaCertDeviceLoc compressedCertDeviceLocation;            /**< Device location of compressed certificate. */
            public AtcaCertCertLoc[] standardCertElements;    /**< Locations in the certificate template that may contain elements. */
            public AtcaCertCertElement[] certElements;              /**< Pointer to an array of certificate elements.  Needs to be a pointer since sizeof(atcacert_cert_element_t) is not a publicly known size. */
            public byte certElementsCount;                 /**< Number of certificate elements in certElements. */
            public byte[] certTemplate;                    /**< Pointer to the certificate template data. */
            public ushort certTemplateSize;                /**< Size of the certificate template. */

            /// <summary>
            /// Nested locations, element arrays and the template are shared with rhs, so editing
            /// them through one definition affects both.
            /// </summary>
            public AtcaCertDef(AtcaCertDef rhs)   // Copy Constructor
            {
                this.type = rhs.type;
                this.templateId = rhs.templateId; 
                this.chainId = rhs.chainId;
                this.privateKeySlot = rhs.privateKeySlot;
                this.snSource = rhs.snSource;
                this.certSnDeviceLocation = rhs.certSnDeviceLocation;
                this.issueDateFormat = rhs.issueDateFormat;
                this.expireDateFormat = rhs.expireDateFormat;
                this.tbsCertLocation = rhs.tbsCertLocation;
                this.expireYears = rhs.expireYears;
                this.publicKeyDeviceLocation = rhs.publicKeyDeviceLocation;
                this.compressedCertDeviceLocation = rhs.compressedCertDeviceLocation;
                this.standardCertElements = rhs.standardCertElements;
                this.certElements = rhs.certElements;
                this.certElementsCount = rhs.certElementsCount;
                this.certTemplate = rhs.certTemplate;
                this.certTemplateSize = rhs.certTemplateSize;
            }
            public AtcaCertDef()  // Default device certificate def. Equivalent to g_cert_def_X_device[].
            {
                int i;
                type = AtcaCertType.CERTTYPE_X509;
                templateId = 0;
                chainId = 0;
                privateKeySlot = 0;
                snSource = AtcaCertSNSource.SNSRC_STORED;
                issueDateFormat = AtcaCertDateFormat.DATEFMT_ISO8601_SEP;
                expireDateFormat = AtcaCertDateFormat.DATEFMT_ISO8601_SEP;
                expireYears = 0;
                // The default count equals the size of the element array (16), so every
                // preallocated element is counted.
                certElementsCount = (byte)MaxAdditionalCertElementSize;
                certTemplateSize = 0;
                certSnDeviceLocation = new AtcaCertDeviceLoc();
                tbsCertLocation = new AtcaCertCertLoc();
                publicKeyDeviceLocation = new AtcaCertDeviceLoc();
                compressedCertDeviceLocation = new AtcaCertDeviceLoc();
                // Each slot gets its own instance so the copy helpers can fill it in place; a null
                // slot would make them return CAMod_E_Bad_Param.
                standardCertElements = new AtcaCertCertLoc[MaxStandardCertElementSize];
                for (i = 0; i < MaxStandardCertElementSize; i++)
                {
                    standardCertElements[i] = new AtcaCertCertLoc();
                }
                certElements = new AtcaCertCertElement[MaxAdditionalCertElementSize];
                for (i = 0; i < MaxAdditionalCertElementSize; i++)
                {
                    certElements[i] = new AtcaCertCertElement();
                }
                certTemplate = new byte[MaxCertificateSize];
            }
        };

        // Copies the native Certificate Definition into an internal Certificate Definition.
        private static unsafe int ManagedCopyAtcaCertDef(atcacert_def_s * caCert, AtcaCertDef cert)
        {
            int retVal;
            if ((caCert != null) && (cert != null))
            {
                cert.type = (AtcaCertType)caCert->type;
                cert.templateId = caCert->template_id;
                cert.chainId = caCert->chain_id;
                cert.privateKeySlot = caCert->private_key_slot;
                cert.snSource = (AtcaCertSNSource)caCert->sn_source;
                // The count and template size are taken before any nested copy, so on an early
                // error return they may already be updated while later fields are not.
                cert.certElementsCount = caCert->cert_elements_count;
                cert.certTemplateSize = caCert->cert_template_size;
                retVal = ManagedCopyAtcaCertDeviceLoc(&caCert->cert_sn_dev_loc, cert.certSnDeviceLocation);
                if (retVal != 0)
                {
                    return retVal;
                }
                cert.issueDateFormat = (AtcaCertDateFormat)caCert->issue_date_format;
                cert.expireDateFormat = (AtcaCertDateFormat)caCert->expire_date_format;
                retVal = ManagedCopyAtcaCertCertLoc(&caCert->tbs_cert_loc, cert.tbsCertLocation);
                if (retVal != 0)
                {
                    return retVal;
                }
                cert.expireYears = caCert->expire_years;
                retVal = ManagedCopyAtcaCertDeviceLoc(&caCert->public_key_dev_loc, cert.publicKeyDeviceLocation);
                if (retVal != 0)
                {
                    return retVal;
                }
                retVal = ManagedCopyAtcaCertDeviceLoc(&caCert->comp_cert_dev_loc, cert.compressedCertDeviceLocation);
                if (retVal != 0)
                {
                    return retVal;
                }
                // Exactly MaxStandardCertElementSize (eight) standard element locations are read;
                // the managed array must hold at least that many entries.
                for (int i = 0; i < MaxStandardCertElementSize; ++i)
                {
                    retVal = ManagedCopyAtcaCertCertLoc((atcacert_cert_loc_s *)caCert->std_cert_elements + i, cert.standardCertElements[i]);
                    if (retVal != 0)
                    {
                        return retVal;
                    }
                }
                // When the native element pointer is null, no elements are copied and the managed
                // elements keep whatever they held before.
                if (caCert->cert_elements != null)
                {
                    if (cert.certElementsCount > 0U)
                    {
                        // If the native count exceeds the managed array length (16 by default),
                        // the loop stops early while certElementsCount still keeps the native
                        // count.
                        for (int i = 0; i < cert.certElementsCount; ++i)
                        {
                            if (i < cert.certElements.Length)
                            {
                                retVal = ManagedCopyAtcaCertCertElement(
                                    caCert->cert_elements + i, cert.certElements[i]);
                                if (retVal != 0)
                                {

                                    return retVal;
                                }
                            }
                            else
                            {
                                break;
                            }

                        }
                    }
                }
                // A zero template size skips the copy, leaving the managed template unchanged; a
                // nonzero size must fit in the managed template array of MaxCertificateSize bytes.
                if (caCert->cert_template_size > 0x00)
                {
                    Marshal.Copy(new IntPtr(caCert->cert_template), cert.certTemplate, 0, caCert->cert_template_size);
                }
               
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }




        // This is the signer module certificate template configuration structure.
        // Note that the templateMaxSize defaults to 8K for both the signer template
        // and the device template.  However, this is a size that is larger than
        // likely enough for what we need to support, so it will likely be reduced
        // when creating the C code configuration.
        public class BasicSignerConfig
        {
            // The name of the module, from the root, typically a particular signer.
            public string name;   // Maybe not set for some signer certificates, in which case it's empty/empty string.

            // The password to use, matching the access key to unlock the signer
            // device for signing.
            public string signingPassword;

            // The X509 certificate template contents for the Signer certificate.
            // Stored as a DER format binary image.
            public byte[] signerCertTemplate;

            // The maximum size of the X509 certiificate template.
            public uint signerCertTemplateMaxSize;

            // The common name to set in the signer X509 certificate.
            public string signerCommonName;

            // The number of years after initially being signed the expiration should be.
            public byte signerExpireYears;

            // The X509 certificate template contents for the Device certificate.
            // Stored as a DER format binary image.
            public byte[] deviceCertTemplate;

            // The device certificate template maximum size.
            public uint deviceCertTemplateMaxSize;

            // The common name to set in the Device X509 certificate.
            public string deviceCommonName;

            // The number of years after initially being signed the expiration
            // should be.
            public byte deviceExpireYears;

            // Copy constructor
            public BasicSignerConfig(BasicSignerConfig rhs)
            {
                name = rhs.name;
                signingPassword = rhs.signingPassword;
                signerCertTemplate = rhs.signerCertTemplate;
                signerCertTemplateMaxSize = rhs.signerCertTemplateMaxSize;
                signerCommonName = rhs.signerCommonName;
                signerExpireYears = rhs.signerExpireYears;
                deviceCertTemplate = rhs.deviceCertTemplate;
                deviceCertTemplateMaxSize = rhs.deviceCertTemplateMaxSize;
                deviceCommonName = rhs.deviceCommonName;
                deviceExpireYears = rhs.deviceExpireYears;
            }

            // Constructor that fills in the defaults.
            public BasicSignerConfig()
            {
                signerCertTemplateMaxSize = MaxCertificateSize;
                signerExpireYears = 0;
                deviceCertTemplateMaxSize = MaxCertificateSize;
                deviceExpireYears = 0;
                name = String.Empty;
                signingPassword = String.Empty;
                signerCertTemplate = new byte[MaxCertificateSize];
                signerCommonName = String.Empty;
                deviceCertTemplate = new byte[MaxCertificateSize];
                deviceCommonName = String.Empty;
            }
        }
        // Copies the native signer config into a the internal managed signer config.
        private static unsafe int ManagedCopyBasicSignerConfig(camod_BasicSignerConfig * caConfig, BasicSignerConfig config)
        {
            char[] trimChars = { '\0' };
            if ((caConfig != null) && (config != null))
            {
                // Copy from the CA module configuration to a managed signer config.
                config.name = Marshal.PtrToStringAnsi((IntPtr)caConfig);
                config.name.TrimEnd(trimChars);
                config.signingPassword = Marshal.PtrToStringAnsi((IntPtr)caConfig->signingPassword);
                config.name.TrimEnd(trimChars);

                // The native template size is stored as the max size and also used as the copy
                // length, so it must not exceed the managed template array of MaxCertificateSize
                // bytes.
                config.signerCertTemplateMaxSize = (uint)caConfig->signerCertTemplateSize;
                // The templates are reached through native pointers rather than fixed offsets; a
                // zero size skips the copy, as the pointer may then be null.
                if (caConfig->signerCertTemplateSize > 0x00)
                {
                    Marshal.Copy((IntPtr)(caConfig->signerCertTemplate), config.signerCertTemplate, 0, caConfig->signerCertTemplateSize);
                }
                // The signer common name spans SignerCommonNameSize (60) bytes from 104, so the
                // signer expire-years byte is at 104 + 60 = 164.
                config.signerCommonName = Marshal.PtrToStringAnsi((IntPtr)((byte *)caConfig + 104 /* offset to signerCommonName */));
                config.signerCommonName.TrimEnd(trimChars);
                config.signerExpireYears = *((byte *)caConfig + 164 /* offset to signerExpireYears */);
                config.deviceCertTemplateMaxSize = (uint)caConfig->deviceCertTemplateSize;
                if (caConfig->deviceCertTemplateSize > 0x00)
                {
                    Marshal.Copy((IntPtr)(caConfig->deviceCertTemplate), config.deviceCertTemplate, 0, caConfig->deviceCertTemplateSize);
                }
                // The device common name spans DeviceCommonNameSize (65) bytes from 176, so the
                // device expire-years byte is at 176 + 65 = 241.
                config.deviceCommonName = Marshal.PtrToStringAnsi((IntPtr)((byte *)caConfig + 176 /* offset to deviceCommonName */));
                config.signerCommonName.TrimEnd(trimChars);
                config.deviceExpireYears = *((byte *)caConfig + 241 /* offset to deviceExpireYears */);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // This is the signer module configuration structure.
        public class SignerModuleConfig
        {
            // The name of the module, from the root, typically a particular signer.
            public string name;

            // The signer device type and ID read from the device on initial signer being configured.
            public byte[] signerId;

            // The root device type and ID read from the device on initial signer being configured.
            public byte[] rootId;

            // The root device's serial number as an array of bytes.
            public byte[] rootSN;

            // The root public key read in from its X509 certificate.
            // Saved to the XML configuration as a string in HEX format.
            public byte[] caPublicKey;

            // The signer cert definition, defining where items live and
            // what formats to use.
            public AtcaCertDef signerCertDefinition;   // Map the fields in the structure basically equiv to g_cert_def_4_signer[].

            // The device cert definition, defining where items live
            //  and what formats to use.
            public AtcaCertDef deviceCertDefinition;   // Map the fields in the structure basically equiv to g_cert_def_3_device[].

            // The password from the signer configuration XML to use
            // for signing and setting up the signer configuration.
            public string signingPassword;

            // Signer module access key used for Signer module authorization
            public byte[] accessKey;

            // Signer module MAC secret used for account signing response verification
            public byte[] macSecret;

            // Copy constructor
            public SignerModuleConfig(SignerModuleConfig rhs)
            {
                name = rhs.name;
                signerId = rhs.signerId;
                rootId = rhs.rootId;
                rootSN = rhs.rootSN;
                caPublicKey = rhs.caPublicKey;
                signerCertDefinition = rhs.signerCertDefinition;
                deviceCertDefinition = rhs.deviceCertDefinition;
                signingPassword = rhs.signingPassword;
                accessKey = rhs.accessKey;
                macSecret = rhs.macSecret;
            }

            public SignerModuleConfig()
            {
                name = String.Empty;
                signerId = new byte[SignerIdSize];
                rootId = new byte[RootIdSize];
                rootSN = new byte[SerialNumberSize];
                caPublicKey = new byte[PublicKeySize];
                signingPassword = String.Empty;
                accessKey = new byte[AccessKeySize];
                macSecret = new byte[MacSecretSize];
                signerCertDefinition = new AtcaCertDef();
                deviceCertDefinition = new AtcaCertDef();
            }
        }
        // Copies the native signer config into a the internal managed signer config.
        private static unsafe int ManagedCopySignerModuleConfig(camod_SignerModuleConfig * caConfig, SignerModuleConfig config)
        {
            char[] trimChars = { '\0' };
            if ((caConfig != null) && (config != null))
            {
                // Copy from the CA module configuration to a managed signer configuration.
                config.name = Marshal.PtrToStringAnsi((IntPtr)caConfig);
                config.name.TrimEnd(trimChars);
                Marshal.Copy((IntPtr)caConfig->signerId, config.signerId, 0, config.signerId.Length);
                Marshal.Copy((IntPtr)caConfig->rootId, config.rootId, 0, config.rootId.Length);
                Marshal.Copy((IntPtr)caConfig->rootSN, config.rootSN, 0, config.rootSN.Length);
                Marshal.Copy((IntPtr)caConfig->caPublicKey, config.caPublicKey, 0, config.caPublicKey.Length);
                int retVal;
                retVal = ManagedCopyAtcaCertDef(&caConfig->signerCertDef, config.signerCertDefinition);
                if (retVal != 0)
                {
                    return retVal;
                }
                // A failure in the signer definition returns before this copy, so the device
                // definition and later fields are left as they were.
                retVal = ManagedCopyAtcaCertDef(&caConfig->deviceCertDef, config.deviceCertDefinition);
                if (retVal != 0)
                {
                    return retVal;
                }
                config.signingPassword = Marshal.PtrToStringAnsi((IntPtr)caConfig->signingPassword);
                config.name.TrimEnd(trimChars);
                Marshal.Copy(new IntPtr(caConfig->accessKey), config.accessKey, 0, config.accessKey.Length);
                Marshal.Copy(new IntPtr(caConfig->macSecret), config.macSecret, 0, config.macSecret.Length);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }


        // This is the signer module certificate template backup structure.
        // Note that the templateMaxSize defaults to 8K for both the signer template
        // and the device template.  However, this is a size that is larger than
        // likely enough for what we need to support, so it will likely be reduced
        // when creating the C code configuration.
        public class SignerBackup
        {
            // The name of the signer to use in the configuration.
            public string name;

            // The signing limit of the signer, defaults to the maximum signing limit.
            public uint signingLimit;

            // The 64-byte public key of the signer.
            public byte[] signerPublicKey;

            // Flag of whether the signer backup information has been fixed
            // or whether it can be updated based on how many times thesigner
            // module has signed an account certificate template.
            public byte isFixed;

            // The signer cert definition, defining where items live and
            // what formats to use.
            public AtcaCertDef signerCertDefinition;   // Map the fields in the structure basically equiv to g_cert_def_4_signer[].

            // The common name to set in the signer X509 certificate.
            public string signerCommonName;

            // The device cert definition, defining where items live
            //  and what formats to use.
            public AtcaCertDef deviceCertDefinition;   // Map the fields in the structure basically equiv to g_cert_def_3_device[].

            // The common name to set in the Device X509 certificate.
            public string deviceCommonName;

            // Copy constructor
            public SignerBackup(SignerBackup rhs)
            {
                name = rhs.name;
                signingLimit = rhs.signingLimit;
                signerPublicKey = rhs.signerPublicKey;
                isFixed = rhs.isFixed;
                signerCertDefinition = rhs.signerCertDefinition;
                signerCommonName = rhs.signerCommonName;
                deviceCertDefinition = rhs.deviceCertDefinition;
                deviceCommonName = rhs.deviceCommonName;
            }

            // Constructor that fills in the defaults.
            public SignerBackup()
            {
                // The default limit is MaxSigningLimit, 2,097,151.
                signingLimit = MaxSigningLimit;
                isFixed = 0;
                name = String.Empty;
                signerPublicKey = new byte[PublicKeySize];
                signerCommonName = String.Empty;
                deviceCommonName = String.Empty;
                signerCertDefinition = new AtcaCertDef();
                deviceCertDefinition = new AtcaCertDef();
            }
        }
        // Copies the native signer backup into the internal managed signer backup.
        private static unsafe int ManagedCopySignerBackup(camod_SignerBackup * caBackup, SignerBackup backup)
        {
            char[] trimChars = { '\0' };
            if ((caBackup != null) && (backup != null))
            {
                // Copy from the CA module backup to a managed signer backup.
                backup.name = Marshal.PtrToStringAnsi((IntPtr)caBackup);
                backup.name.Trim(trimChars);
                backup.signingLimit = caBackup->signingLimit;
                Marshal.Copy((IntPtr)caBackup->signerPublicKey, backup.signerPublicKey, 0, backup.signerPublicKey.Length);
                backup.isFixed = caBackup->isFixed;
                backup.signerCommonName = Marshal.PtrToStringAnsi((IntPtr)caBackup->signerCommonName);
                backup.signerCommonName.Trim(trimChars);
                backup.deviceCommonName = Marshal.PtrToStringAnsi((IntPtr)caBackup->deviceCommonName);
                backup.deviceCommonName.Trim(trimChars);
                int retVal;
                retVal = ManagedCopyAtcaCertDef(&caBackup->signerCertDef, backup.signerCertDefinition);
                if (retVal != 0)
                {
                    return retVal;
                }
                retVal = ManagedCopyAtcaCertDef(&caBackup->deviceCertDef, backup.deviceCertDefinition);
                // The result of the device definition copy is returned directly, so 0 means both
                // definitions were copied.
                return retVal;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }


        // This is the file generation structure, which provides space to store
        // the header file and the C file contents of the generated .h and .c
        // files that are expected to have the configuration written to it.
        public class HCFileBuffers
        {
            // The file name that should be written to.
            public string fileName;

            // The header file contents.
            public string hFileContents;

            // The C source code file contents.
            public string cFileContents;

            // Copy constructor
            public HCFileBuffers(HCFileBuffers rhs)
            {
                fileName = rhs.fileName;
                hFileContents = rhs.hFileContents;
                cFileContents = rhs.cFileContents;
            }

            // Constructor that fills in the defaults.
            public HCFileBuffers()
            {
                fileName = String.Empty;
                hFileContents = String.Empty;
                cFileContents = String.Empty;
            }
        }
        // Copies a native HCFileBuffers into a managed HCFileBuffers.
        private static unsafe int ManagedCopyHCFileBuffers(camod_HCFileBuffers * caBuffers, HCFileBuffers buffers)
        {
            char[] trimChars = { '\0' };
            if ((caBuffers != null) && (buffers != null))
            {
                // The three strings are read through native pointers, each up to its first NUL, so
                // a null pointer in any of them cannot be turned into a string.
                buffers.fileName = Marshal.PtrToStringAnsi(new IntPtr(caBuffers->fileName));
                buffers.fileName.Trim(trimChars);
                buffers.hFileContents = Marshal.PtrToStringAnsi(new IntPtr(caBuffers->hFileContents));
                buffers.hFileContents.Trim(trimChars);
                buffers.cFileContents = Marshal.PtrToStringAnsi(new IntPtr(caBuffers->cFileContents));
                buffers.cFileContents.Trim(trimChars);
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }

        // This is the token holder for messages, which lets multiple error
        // and warning messages accumulate in the CA module as
        // native/managed wrapper code is being called.
        public class Messages
        {
            // Arrays that hold warnings and error messages that accumulate
            // when methods are called from the Cryptography Authentication
            // library.
            public string[] warnings;
            public uint warningsCount;
            public string[] errors;
            public uint errorsCount;
            // Copy constructor
            public Messages(Messages rhs)
            {
                warnings = rhs.warnings;
                warningsCount = rhs.warningsCount;
                errors = rhs.errors;
                errorsCount = rhs.errorsCount;
            }

            public Messages()
            {
                warningsCount = 0;
                errorsCount = 0;
                // Both arrays hold MaxMessageCount (64) entries, the most a native message copy
                // can store.
                warnings = new string[MaxMessageCount];
                errors = new string[MaxMessageCount];
            }
        }
        // Copies a native messages into a managed messages object.
        private static unsafe int ManagedCopyMessages(camod_Messages * caMessages, Messages messages)
        {
            if ((caMessages != null) && (messages != null))
            {
                // A zero count leaves the managed warnings and warningsCount as they were, so
                // messages from earlier copies remain.
                if (caMessages->warningsCount > 0)
                {
                    uint i;
                    for (i = 0; i < caMessages->warningsCount; i++)
                    {
                        // Each native warning pointer is read as a NUL-terminated ANSI string; a
                        // count above MaxMessageCount (64) overruns the managed array and throws
                        // IndexOutOfRangeException.
                        messages.warnings[i] = Marshal.PtrToStringAnsi(new IntPtr(caMessages->warnings[i]));
                    }
                    messages.warningsCount = caMessages->warningsCount;
                }
                // As with warnings, a zero count leaves existing managed errors untouched and a
                // count above 64 throws.
                if (caMessages->errorsCount > 0)
                {
                    uint i;
                    for (i = 0; i < caMessages->errorsCount; i++)
                    {
                        messages.errors[i] = Marshal.PtrToStringAnsi(new IntPtr(caMessages->errors[i]));
                    }
                    messages.errorsCount = caMessages->errorsCount;
                }
                return 0;
            }
            return CAModuleError.CAMod_E_Bad_Param;
        }


    }

}
