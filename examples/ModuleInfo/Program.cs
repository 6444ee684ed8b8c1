/*
 * Console tool that asks the CA module library how many root and signer modules are connected,
 * then lists the roots and after them the signers. Each stage runs only while the status is still
 * success. The first failing status is printed as four hex digits and returned as the exit code.
 */
using System;
using CAModuleLibrary;
using Hexstrings;

// Lists the connected CA modules with their type, name, serial number and status.
uint numRootModules = 0;
uint numSignerModules = 0;
int status = CAModule.GetNumModules(ref numRootModules, ref numSignerModules);

if (status == CAModuleError.CAMod_E_Success)
{
    status = List(numRootModules, true);
}
if (status == CAModuleError.CAMod_E_Success)
{
    status = List(numSignerModules, false);
}
if (status != CAModuleError.CAMod_E_Success)
{
    Console.WriteLine("Error 0x{0:X4}", status);
}
return status;

static int List(uint numModules, bool root)
{
    CAModule.Module[] modules = new CAModule.Module[numModules];

    for (int index = 0; index < modules.Length; index++)
    {
        modules[index] = new CAModule.Module();
    }

    // numModules goes in as the array length and comes back as the count the call reports, which
    // bounds the loop below.
    int status = root ? CAModule.GetRootModules(modules, ref numModules) : CAModule.GetSignerModules(modules, ref numModules);

    // Putting the status in the loop condition skips printing entirely when the list call failed.
    for (int index = 0; status == CAModuleError.CAMod_E_Success && index < numModules; index++)
    {
        CAModule.Module module = modules[index];
        // ToDataString(16) breaks the serial's hex text after every 16 bytes; for a 9-byte serial
        // that is one line.
        Console.WriteLine("{0}  {1}  SN {2}  {3}", module.type, module.name, new Hexstring(module.moduleSN).ToDataString(16), module.status);
    }
    return status;
}
