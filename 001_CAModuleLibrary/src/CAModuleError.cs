/*
 * Defines the library's integer result codes as public constants, with zero for success and a
 * separate nonzero value for each failure. The second-lowest byte groups the codes: 0x01 general,
 * 0x02 log, 0x03 exception and buffer, 0x08 device commands, 0x09 provisioning, key and memory
 * steps, 0x10 module validation, and 0xFF for cancel.
 */
namespace CAModuleLibrary
{
    /// <summary>
    /// Holds only const fields, so callers compare results against these values without creating an
    /// instance. Every value shown is distinct, so a code names exactly one case.
    /// </summary>
    public class CAModuleError
    {
        /// <summary>
        /// Zero is the only success value; any other result is a failure or a cancel.
        /// </summary>
        public const int CAMod_E_Success                      = 0x00000000;
        public const int CAMod_E_Error                        = 0x00000101;
        public const int CAMod_E_Invalid_Password             = 0x00000102;
        public const int CAMod_E_Bad_Param                    = 0x00000103;
        public const int CAMod_E_Cert_Too_Large               = 0x00000104;
        public const int CAMod_E_Not_Implemented              = 0x00000105; // Not implemented

        public const int CAMod_E_Log_Full                     = 0x00000201;

        public const int CAMod_E_Unexpected_Exception         = 0x00000301;
        public const int CAMod_E_Buffer_Too_Small             = 0x00000302;

        /// <summary>
        /// Write, read and lock have codes for both Ecc508 and Aes132, from 0x800 to 0x805. GenKey,
        /// Nonce, Mac and CheckMac have Ecc508 codes only.
        /// </summary>
        public const int CAMod_E_Ecc508_Write_Command         = 0x00000800;
        public const int CAMod_E_Aes132_Write_Command         = 0x00000801;
        public const int CAMod_E_Ecc508_Read_Command          = 0x00000802;
        public const int CAMod_E_Aes132_Read_Command          = 0x00000803;
        public const int CAMod_E_Ecc508_Lock_Command          = 0x00000804;
        public const int CAMod_E_Aes132_Lock_Command          = 0x00000805;
        public const int CAMod_E_Ecc508_GenKey_Command        = 0x00000806;
        public const int CAMod_E_Ecc508_Nonce_Command         = 0x00000807;
        public const int CAMod_E_Ecc508_Mac_Command           = 0x00000808;
        public const int CAMod_E_Ecc508_CheckMac_Command      = 0x00000809;

        /// <summary>
        /// The numbering here is not continuous: it skips 0x90B to 0x90F and 0x91B to 0x91F. A new
        /// code should be checked against the existing values before it takes one of these gaps.
        /// </summary>
        public const int CAMod_E_Not_Selected_Ecc508          = 0x00000900;
        public const int CAMod_E_Not_Selected_Aes132          = 0x00000901;

        public const int CAMod_E_Locked_Root_Config           = 0x00000902;
        public const int CAMod_E_Locked_Signer_Config         = 0x00000903;
        public const int CAMod_E_Locked_Aes132_Config         = 0x00000904;

        public const int CAMod_E_Personalize_Ecc508           = 0x00000905;
        public const int CAMod_E_Personalize_Aes132           = 0x00000906;
        public const int CAMod_E_Authorize_Sign_Slot          = 0x00000907;
        public const int CAMod_E_Create_Private_Key           = 0x00000908;
        public const int CAMod_E_Write_Access_Key             = 0x00000909;
        public const int CAMod_E_Write_Auth_Key               = 0x0000090A;

        public const int CAMod_E_Write_Signer_Access_Key      = 0x00000910;
        public const int CAMod_E_Write_Signer_Mac_Secret      = 0x00000911;
        public const int CAMod_E_Write_Signer_Public_Key      = 0x00000912;
        public const int CAMod_E_Read_Signer_Access_Key       = 0x00000913;

        public const int CAMod_E_Write_Public_Key             = 0x00000914;
        public const int CAMod_E_Read_Public_Key              = 0x00000915;
        public const int CAMod_E_Read_Signing_Public_Key      = 0x00000916;

        public const int CAMod_E_Read_X509_Format             = 0x00000917;
        public const int CAMod_E_Read_Counter_Zero            = 0x00000918;

        public const int CAMod_E_Write_Counter_Zero           = 0x00000919;
        public const int CAMod_E_Write_X509_Format            = 0x0000091A;

        public const int CAMod_E_Read_Serial_Number           = 0x00000920;

        public const int CAMod_E_Create_Random_Number         = 0x00000921;
        public const int CAMod_E_Lock_Root_Config             = 0x00000922;
        public const int CAMod_E_Lock_Signer_Config           = 0x00000923;
        public const int CAMod_E_Lock_Root_Data               = 0x00000924;
        public const int CAMod_E_Lock_Signer_Data             = 0x00000925;
        public const int CAMod_E_Lock_Root_Slot               = 0x00000926;
        public const int CAMod_E_Lock_Signer_Slot             = 0x00000927;
        public const int CAMod_E_Sign                         = 0x00000928;

        public const int CAMod_E_Read_Memory                  = 0x00000929;
        public const int CAMod_E_Write_Memory                 = 0x0000092A; 
        public const int CAMod_E_Write_Config                 = 0x0000092B; 

        /// <summary>
        /// Validation codes start a separate range at 0x1000, with one code for root modules and
        /// one for signer modules.
        /// </summary>
        public const int CAMod_E_Root_Module_Validation       = 0x00001000;
        public const int CAMod_E_Signer_Module_Validation     = 0x00001001;

        /// <summary>
        /// 0xFFFF is the largest value here and lies outside every error range, so a caller can
        /// test for cancel apart from failures.
        /// </summary>
        public const int CAMod_E_Cancel                       = 0x0000FFFF;
    }
}
