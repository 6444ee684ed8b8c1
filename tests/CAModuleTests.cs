/*
 * xUnit tests that drive CAModule against module files written into a fresh temporary folder,
 * whose path reaches native code through CAMOD_DEVICES. Every test instance starts with one
 * configured root and one uninitialised signer. Tests rewrite or delete those files to change what
 * the library finds, and Dispose removes the folder. Helpers find the single module of a kind, run
 * the wizard's init, default config and configure sequence, and take a backup. Together the tests
 * cover discovery, status changes, config locking, passwords, backups, certificates and generated
 * C sources.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CAModuleLibrary;
using Xunit;
using static CAModuleLibrary.CAModule;

namespace Tests
{
    /// <summary>
    /// CAModule against the stand-in of stubs/, with module files that each test writes.
    /// </summary>
    public class CAModuleTests : IDisposable
    {
        // Environment.SetEnvironmentVariable does not reach the native getenv on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Spaced uppercase, as Hexstring.Data renders it; the module file receives it with the
        /// spaces removed.
        /// </summary>
        private const string RootSN = "01 23 45 67 89 AB CD EF 01";
        private const string SignerSN = "01 23 99 99 99 99 99 99 02";
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("camodule").FullName;

        public CAModuleTests()
        {
            // Overwrite flag 1 replaces the previous test's folder, since all instances share one
            // process environment.
            setenv("CAMOD_DEVICES", folder, 1);
            // Root status 2 reads back as MODSTAT_CONFIGURED. Its key fields hold 64 bytes from
            // A0, 64 from B0, and 32 each from C0 and D0, which the default config test expects to
            // find copied into the config.
            WriteModule("root", "type=root", "sn=" + RootSN.Replace(" ", ""), "status=2", "name=Root CA", "version=1.0",
                        "publicKey=" + Hex(0xA0, 64), "moduleId=" + Hex(0xB0, 64), "accessKey=" + Hex(0xC0, 32), "macSecret=" + Hex(0xD0, 32));
            // Status 0 reads back as MODSTAT_UNINITIALIZED; signerId=1234 becomes the two bytes 12
            // 34 and the public key runs 50 upward.
            WriteModule("signer", "type=signer", "sn=" + SignerSN.Replace(" ", ""), "status=0", "signerId=1234", "publicKey=" + Hex(0x50, 64));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static string Hex(int first, int count)
        {
            // Makes count consecutive bytes as packed uppercase hex, e.g. Hex(0xA0, 3) = "A0A1A2";
            // the byte cast wraps anything past FF back to 00.
            return string.Concat(Enumerable.Range(first, count).Select(b => ((byte)b).ToString("X2")));
        }

        private void WriteModule(string name, params string[] lines)
        {
            // Writing to an existing name replaces that module's file, which tests use to change
            // its fields.
            File.WriteAllLines(Path.Combine(folder, name + ".module"), lines);
        }

        private static Module[] Find(bool root)
        {
            // A one-slot array with count 1 as its capacity; the asserts below require exactly one
            // module of the kind, so the folder must never hold two.
            Module[] modules = { new Module() };
            uint count = 1;
            int status = root ? GetRootModules(modules, ref count) : GetSignerModules(modules, ref count);
            Assert.Equal(CAModuleError.CAMod_E_Success, status);
            Assert.Equal(1u, count);
            return modules;
        }

        // Initialises and configures the signer as the wizard does.
        private static (Module signer, Module root) Configure(string commonName)
        {
            Module signer = Find(false)[0], root = Find(true)[0];
            // The limit of 100 reappears later as backup.signingLimit and as g_signing_limit in
            // the generated C file.
            Assert.Equal(CAModuleError.CAMod_E_Success, InitSignerModule(signer, 100));
            // deviceExpireYears is left at its default; only the signer's 5 years is checked
            // downstream.
            BasicSignerConfig basic = new BasicSignerConfig { name = "Signer A", signingPassword = "secret", signerCommonName = commonName, deviceCommonName = "Device", signerExpireYears = 5 };
            SignerModuleConfig config = new SignerModuleConfig();
            Assert.Equal(CAModuleError.CAMod_E_Success, GetDefaultSignerConfig(signer, root, basic, config));
            Assert.Equal(CAModuleError.CAMod_E_Success, ConfigSignerModule(signer, config, null));
            return (signer, root);
        }

        [Fact]
        public void FindsTheRootAndTheSigner()
        {
            uint roots = 0, signers = 0;
            Assert.Equal(CAModuleError.CAMod_E_Success, GetNumModules(ref roots, ref signers));
            // Compares both counts at once as a tuple.
            Assert.Equal((1u, 1u), (roots, signers));

            Module root = Find(true)[0];
            // The file held the serial without spaces, and Data renders it spaced.
            Assert.Equal(RootSN, new Hexstrings.Hexstring(root.moduleSN).Data);
            Assert.Equal("Root CA", root.name);
            Assert.Equal("1.0", root.version);
            Assert.Equal(ModuleType.MODTYPE_ROOT, root.type);
            Assert.Equal(ModuleStatus.MODSTAT_CONFIGURED, root.status);
            Module signer = Find(false)[0];
            Assert.Equal(ModuleType.MODTYPE_SIGNER, signer.type);
            Assert.Equal(ModuleStatus.MODSTAT_UNINITIALIZED, signer.status);

            // The next count reflects the deletion, so discovery looks at the folder again on each
            // call.
            File.Delete(Path.Combine(folder, "signer.module"));
            Assert.Equal(CAModuleError.CAMod_E_Success, GetNumModules(ref roots, ref signers));
            Assert.Equal((1u, 0u), (roots, signers));
        }

        [Fact]
        public void InitialisesTheSignerWithItsLimit()
        {
            Module signer = Find(false)[0];
            // Both 0 and one over MaxSigningLimit are refused, so the valid range is 1 to
            // MaxSigningLimit; neither refusal initialises the module, since the call below still
            // succeeds.
            Assert.Equal(CAModuleError.CAMod_E_Bad_Param, InitSignerModule(signer, 0));
            Assert.Equal(CAModuleError.CAMod_E_Bad_Param, InitSignerModule(signer, MaxSigningLimit + 1));
            Assert.Equal(CAModuleError.CAMod_E_Success, InitSignerModule(signer, 100));
            Assert.Equal(ModuleStatus.MODSTAT_INITIALIZED, signer.status);
            // A fresh Find also reads INITIALIZED, so the status change is stored, not only set on
            // the passed object.
            Assert.Equal(ModuleStatus.MODSTAT_INITIALIZED, Find(false)[0].status);
            // A second init is refused as a locked config.
            Assert.Equal(CAModuleError.CAMod_E_Locked_Signer_Config, InitSignerModule(signer, 100));
        }

        [Fact]
        public void DefaultConfigurationTakesTheSettingsAndTheRoot()
        {
            Module signer = Find(false)[0], root = Find(true)[0];
            BasicSignerConfig basic = new BasicSignerConfig { name = "Signer A", signingPassword = "secret", signerCommonName = "Signer CN", deviceCommonName = "Device CN", signerExpireYears = 5, deviceExpireYears = 7 };
            SignerModuleConfig config = new SignerModuleConfig();

            Assert.Equal(CAModuleError.CAMod_E_Success, GetDefaultSignerConfig(signer, root, basic, config));
            Assert.Equal("Signer A", config.name);
            Assert.Equal("secret", config.signingPassword);
            // signerId=1234 from the module file arrives as bytes 12 34.
            Assert.Equal(new byte[] { 0x12, 0x34 }, config.signerId);
            Assert.Equal(root.moduleSN, config.rootSN);
            Assert.Equal(Convert.FromHexString(Hex(0xA0, 64)), config.caPublicKey);
            Assert.Equal(Convert.FromHexString(Hex(0xB0, 64)), config.rootId);
            Assert.Equal(Convert.FromHexString(Hex(0xC0, 32)), config.accessKey);
            Assert.Equal(Convert.FromHexString(Hex(0xD0, 32)), config.macSecret);
            AtcaCertDef signerDef = config.signerCertDefinition, deviceDef = config.deviceCertDefinition;
            Assert.Equal((byte)5, signerDef.expireYears);
            Assert.Equal((byte)7, deviceDef.expireYears);
            Assert.Equal(0, signerDef.certElementsCount);
            // With no cert elements, the to-be-signed span equals the whole template size.
            Assert.Equal(signerDef.certTemplateSize, signerDef.tbsCertLocation.count);
            Assert.Contains("Signer CN", Encoding.ASCII.GetString(signerDef.certTemplate, 0, signerDef.certTemplateSize));
            Assert.Contains("Device CN", Encoding.ASCII.GetString(deviceDef.certTemplate, 0, deviceDef.certTemplateSize));
        }

        [Fact]
        public void ConfiguringLeavesTheModuleConfiguredOnce()
        {
            (Module signer, Module root) = Configure("Signer CN");
            Assert.Equal(ModuleStatus.MODSTAT_CONFIGURED, signer.status);
            Assert.Equal("Signer A", Find(false)[0].name);

            SignerModuleConfig config = new SignerModuleConfig();
            BasicSignerConfig basic = new BasicSignerConfig { signerCommonName = "Other" };
            // Building a default config still works after configuration, but applying it is
            // refused, so configuring happens once per module.
            Assert.Equal(CAModuleError.CAMod_E_Success, GetDefaultSignerConfig(signer, root, basic, config));
            Assert.Equal(CAModuleError.CAMod_E_Locked_Signer_Config, ConfigSignerModule(signer, config, null));
        }

        [Fact]
        public void RemainingCountIsTheLimitLessTheCount()
        {
            // Rewrites the signer as configured with limit 10 and 3 signatures used, so the
            // remaining count is 10 - 3 = 7.
            WriteModule("signer", "type=signer", "sn=" + SignerSN.Replace(" ", ""), "status=2", "signingLimit=10", "signingCount=3");
            uint count = 0;
            Assert.Equal(CAModuleError.CAMod_E_Success, GetRemainingSigningCount(Find(false)[0], ref count));
            Assert.Equal(7u, count);
        }

        [Fact]
        public void ChangesThePasswordOnlyThroughItsOwnRoot()
        {
            (Module signer, Module root) = Configure("Signer CN");
            Assert.Equal(CAModuleError.CAMod_E_Success, ChangeSignerPassword(signer, root, "new password"));
            // One character over MaxPasswordSize is refused as an invalid password.
            Assert.Equal(CAModuleError.CAMod_E_Invalid_Password, ChangeSignerPassword(signer, root, new string('x', (int)MaxPasswordSize + 1)));

            // This root's serial differs from RootSN in its last byte, so it is not the root the
            // signer was configured with.
            WriteModule("root", "type=root", "sn=0123456789ABCDEF09", "status=2");
            Assert.Equal(CAModuleError.CAMod_E_Root_Module_Validation, ChangeSignerPassword(signer, Find(true)[0], "other"));
        }

        [Fact]
        public void AnUnknownModuleFailsValidation()
        {
            // A module built in code with no file behind it; it fails signer or root validation
            // depending on the role it is passed in.
            Module stranger = new Module { type = ModuleType.MODTYPE_SIGNER };
            uint count = 0;
            Assert.Equal(CAModuleError.CAMod_E_Signer_Module_Validation, GetRemainingSigningCount(stranger, ref count));
            // A root passed where a signer is expected fails signer validation.
            Assert.Equal(CAModuleError.CAMod_E_Signer_Module_Validation, InitSignerModule(Find(true)[0], 100));
            Assert.Equal(CAModuleError.CAMod_E_Root_Module_Validation, ChangeSignerPassword(Find(false)[0], stranger, "x"));
        }
        /// <summary>
        /// Gets the size, checks that a buffer one byte short is refused, then fills an exact-size
        /// buffer. It returns sbyte because SignerParseBackup takes sbyte[].
        /// </summary>
        private static sbyte[] Backup(Module signer)
        {
            uint size = 0;
            Assert.Equal(CAModuleError.CAMod_E_Success, GetSignerBackupSize(signer, ref size));
            byte[] buffer = new byte[size];
            uint small = size - 1;
            Assert.Equal(CAModuleError.CAMod_E_Buffer_Too_Small, GenerateSignerBackup(signer, buffer, ref small));
            Assert.Equal(CAModuleError.CAMod_E_Success, GenerateSignerBackup(signer, buffer, ref size));
            Assert.Equal((uint)buffer.Length, size);
            return Array.ConvertAll(buffer, b => (sbyte)b);
        }

        [Fact]
        public void ABackupConfiguresASecondSigner()
        {
            (Module first, Module root) = Configure("Signer CN");
            SignerBackup backup = new SignerBackup();
            Messages messages = new Messages();
            Assert.Equal(CAModuleError.CAMod_E_Success, SignerParseBackup(Backup(first), backup, messages));
            Assert.Equal(0u, messages.errorsCount);
            Assert.Equal("Signer A", backup.name);
            // The limit given at init travels in the backup.
            Assert.Equal(100u, backup.signingLimit);
            Assert.Equal(("Signer CN", "Device"), (backup.signerCommonName, backup.deviceCommonName));
            Assert.Equal(Convert.FromHexString(Hex(0x50, 64)), backup.signerPublicKey);
            Assert.Equal((byte)5, backup.signerCertDefinition.expireYears);

            // Removing the first signer before adding the second keeps Find's one-signer assertion
            // true.
            File.Delete(Path.Combine(folder, "signer.module"));
            WriteModule("second", "type=signer", "sn=AABBCCDDEEFF001122", "status=0");
            Module second = Find(false)[0];
            // The second signer must be initialised with the backup's limit before its custom
            // config is built.
            Assert.Equal(CAModuleError.CAMod_E_Success, InitSignerModule(second, backup.signingLimit));
            SignerModuleConfig config = new SignerModuleConfig();
            // The custom config takes the password passed here, not the first signer's.
            Assert.Equal(CAModuleError.CAMod_E_Success, GetCustomSignerConfig(second, root, backup, "password", config));
            Assert.Equal("password", config.signingPassword);
            Assert.Equal(CAModuleError.CAMod_E_Success, ConfigSignerModule(second, config, null));
            Assert.Equal("Signer A", Find(false)[0].name);
            Assert.Equal(ModuleStatus.MODSTAT_CONFIGURED, second.status);

            SignerBackup again = new SignerBackup();
            // Backing up the second signer yields the same names, so restoring keeps them.
            Assert.Equal(CAModuleError.CAMod_E_Success, SignerParseBackup(Backup(second), again, new Messages()));
            Assert.Equal(("Signer CN", "Device"), (again.signerCommonName, again.deviceCommonName));
        }

        [Fact]
        public void RefusesEmptyAndGarbledBackups()
        {
            SignerBackup backup = new SignerBackup();
            Messages messages = new Messages();
            // An empty backup fails with exactly one error, and that error mentions empty.
            Assert.NotEqual(CAModuleError.CAMod_E_Success, SignerParseBackup(new sbyte[0], backup, messages));
            Assert.Equal(1u, messages.errorsCount);
            Assert.Contains("empty", messages.errors[0]);

            messages = new Messages();
            // Three lines: a known key, an unknown key and a line that can't be parsed.
            sbyte[] garbled = Array.ConvertAll(Encoding.ASCII.GetBytes("name=x\ncolour=blue\n%%garbage%%\n"), b => (sbyte)b);
            Assert.NotEqual(CAModuleError.CAMod_E_Success, SignerParseBackup(garbled, backup, messages));
            Assert.Equal(1u, messages.warningsCount);
            Assert.Contains("colour", messages.warnings[0]);
            Assert.Equal(3u, messages.errorsCount);
            Assert.Contains("Line 3", messages.errors[0]);
            Assert.Contains("signer", messages.errors[1]);
            // name stays empty although the input had name=x, so a failed parse leaves the target
            // unfilled.
            Assert.Equal(String.Empty, backup.name);
        }

        [Fact]
        public void TheCertificateHoldsTheTemplateAndThePublicKey()
        {
            (Module signer, _) = Configure("Signer CN");
            byte[] cert = new byte[MaxCertificateSize];
            uint size = 10;
            // A 10-byte capacity is refused; size is then set to the full buffer length as the
            // capacity for the real call.
            Assert.Equal(CAModuleError.CAMod_E_Buffer_Too_Small, GetSignerCert(signer, cert, ref size));
            size = (uint)cert.Length;
            Assert.Equal(CAModuleError.CAMod_E_Success, GetSignerCert(signer, cert, ref size));
            Assert.Equal(0x30, cert[0]);
            // Tag 0x30 opens a SEQUENCE, and the single length byte covers everything after the
            // two header bytes.
            Assert.Equal(size - 2, cert[1]);
            Assert.Contains("Signer CN", Encoding.ASCII.GetString(cert, 0, (int)size));
            // The certificate ends with the signer's 64-byte public key from the module file.
            Assert.Equal(Hex(0x50, 64), Convert.ToHexString(cert, (int)size - 64, 64));
        }

        [Fact]
        public void SourceFilesHoldTheProvisioningDataAndDefinitions()
        {
            (Module signer, Module root) = Configure("Signer CN");
            HCFileBuffers provisioning = new HCFileBuffers(), certDef = new HCFileBuffers(), appPublicKey = new HCFileBuffers();
            // Provisioning sources need both the signer and its root; the cert definitions and app
            // public key need only the signer.
            Assert.Equal(CAModuleError.CAMod_E_Success, GetProvisionDataFromRoot(signer, root, provisioning));
            Assert.Equal(CAModuleError.CAMod_E_Success, GetCertDefData(signer, certDef, appPublicKey));

            Assert.Equal("provisioning_data", provisioning.fileName);
            Assert.Contains("extern const uint8_t g_access_key[32];", provisioning.hFileContents);
            // The access key bytes (C0 upward), signer id 12 34 and Configure's limit of 100 all
            // appear in the C file.
            Assert.Contains("0xC0, 0xC1, 0xC2", provisioning.cFileContents);
            Assert.Contains("0x12, 0x34", provisioning.cFileContents);
            Assert.Contains("g_signing_limit = 100;", provisioning.cFileContents);
            Assert.Equal("cert_def_data", certDef.fileName);
            Assert.Contains("extern const atcacert_def_t g_cert_def_signer;", certDef.hFileContents);
            Assert.Contains(".expire_years = 5,", certDef.cFileContents);
            Assert.Contains("g_cert_def_device = {", certDef.cFileContents);
            Assert.Equal("app_public_key", appPublicKey.fileName);
            Assert.Contains("g_app_public_key[64]", appPublicKey.hFileContents);
            // The app public key is the root's public key, running A0 upward.
            Assert.Contains("0xA0, 0xA1", appPublicKey.cFileContents);
        }

        [Fact]
        public void AnUnconfiguredSignerHasNoBackupCertificateOrSources()
        {
            // The signer is only found, never initialised, so backup size, certificate and
            // provisioning sources all fail.
            Module signer = Find(false)[0], root = Find(true)[0];
            uint size = 0;
            Assert.NotEqual(CAModuleError.CAMod_E_Success, GetSignerBackupSize(signer, ref size));
            Assert.NotEqual(CAModuleError.CAMod_E_Success, GetSignerCert(signer, new byte[MaxCertificateSize], ref size));
            Assert.NotEqual(CAModuleError.CAMod_E_Success, GetProvisionDataFromRoot(signer, root, new HCFileBuffers()));
        }
    }
}
