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

        private const string RootSN = "01 23 45 67 89 AB CD EF 01";
        private const string SignerSN = "01 23 99 99 99 99 99 99 02";
        private readonly string folder = Directory.CreateTempSubdirectory("camodule").FullName;

        public CAModuleTests()
        {
            setenv("CAMOD_DEVICES", folder, 1);
            WriteModule("root", "type=root", "sn=" + RootSN.Replace(" ", ""), "status=2", "name=Root CA", "version=1.0",
                        "publicKey=" + Hex(0xA0, 64), "moduleId=" + Hex(0xB0, 64), "accessKey=" + Hex(0xC0, 32), "macSecret=" + Hex(0xD0, 32));
            WriteModule("signer", "type=signer", "sn=" + SignerSN.Replace(" ", ""), "status=0", "signerId=1234", "publicKey=" + Hex(0x50, 64));
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static string Hex(int first, int count)
        {
            return string.Concat(Enumerable.Range(first, count).Select(b => ((byte)b).ToString("X2")));
        }

        private void WriteModule(string name, params string[] lines)
        {
            File.WriteAllLines(Path.Combine(folder, name + ".module"), lines);
        }

        private static Module[] Find(bool root)
        {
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
            Assert.Equal(CAModuleError.CAMod_E_Success, InitSignerModule(signer, 100));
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
            Assert.Equal((1u, 1u), (roots, signers));

            Module root = Find(true)[0];
            Assert.Equal(RootSN, new Hexstrings.Hexstring(root.moduleSN).Data);
            Assert.Equal("Root CA", root.name);
            Assert.Equal("1.0", root.version);
            Assert.Equal(ModuleType.MODTYPE_ROOT, root.type);
            Assert.Equal(ModuleStatus.MODSTAT_CONFIGURED, root.status);
            Module signer = Find(false)[0];
            Assert.Equal(ModuleType.MODTYPE_SIGNER, signer.type);
            Assert.Equal(ModuleStatus.MODSTAT_UNINITIALIZED, signer.status);

            File.Delete(Path.Combine(folder, "signer.module"));
            Assert.Equal(CAModuleError.CAMod_E_Success, GetNumModules(ref roots, ref signers));
            Assert.Equal((1u, 0u), (roots, signers));
        }

        [Fact]
        public void InitialisesTheSignerWithItsLimit()
        {
            Module signer = Find(false)[0];
            Assert.Equal(CAModuleError.CAMod_E_Bad_Param, InitSignerModule(signer, 0));
            Assert.Equal(CAModuleError.CAMod_E_Bad_Param, InitSignerModule(signer, MaxSigningLimit + 1));
            Assert.Equal(CAModuleError.CAMod_E_Success, InitSignerModule(signer, 100));
            Assert.Equal(ModuleStatus.MODSTAT_INITIALIZED, signer.status);
            Assert.Equal(ModuleStatus.MODSTAT_INITIALIZED, Find(false)[0].status);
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
            Assert.Equal(CAModuleError.CAMod_E_Success, GetDefaultSignerConfig(signer, root, basic, config));
            Assert.Equal(CAModuleError.CAMod_E_Locked_Signer_Config, ConfigSignerModule(signer, config, null));
        }

        [Fact]
        public void RemainingCountIsTheLimitLessTheCount()
        {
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
            Assert.Equal(CAModuleError.CAMod_E_Invalid_Password, ChangeSignerPassword(signer, root, new string('x', (int)MaxPasswordSize + 1)));

            WriteModule("root", "type=root", "sn=0123456789ABCDEF09", "status=2");
            Assert.Equal(CAModuleError.CAMod_E_Root_Module_Validation, ChangeSignerPassword(signer, Find(true)[0], "other"));
        }

        [Fact]
        public void AnUnknownModuleFailsValidation()
        {
            Module stranger = new Module { type = ModuleType.MODTYPE_SIGNER };
            uint count = 0;
            Assert.Equal(CAModuleError.CAMod_E_Signer_Module_Validation, GetRemainingSigningCount(stranger, ref count));
            Assert.Equal(CAModuleError.CAMod_E_Signer_Module_Validation, InitSignerModule(Find(true)[0], 100));
            Assert.Equal(CAModuleError.CAMod_E_Root_Module_Validation, ChangeSignerPassword(Find(false)[0], stranger, "x"));
        }
    }
}
